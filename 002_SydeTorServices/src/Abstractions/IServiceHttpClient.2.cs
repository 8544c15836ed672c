/*
 * Sends one service HTTP request and returns its status, body and success flag.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceHttpClient
{
    Task<ServiceHttpResponse> SendAsync(ServiceHttpRequest request, CancellationToken ct = default);
}
