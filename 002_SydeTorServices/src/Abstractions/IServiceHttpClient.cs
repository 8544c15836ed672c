namespace SydeTor.Services.Abstractions;

/// <summary>
/// The hardened HTTP transport for service calls. It applies the same guards a search
/// does (allowlist, private-address refusal, request timeout, error detection) so the
/// two can never drift apart, and reports the account class the request actually
/// travelled as. Service adapters consume this contract — the runtime implementation
/// belongs to the composition root.
/// </summary>
public interface IServiceHttpClient
{
    /// <summary>Issues a service request, drawing the network from credentials at the last moment.</summary>
    Task<ServiceHttpResponse> SendAsync(ServiceHttpRequest request, CancellationToken ct = default);
}
