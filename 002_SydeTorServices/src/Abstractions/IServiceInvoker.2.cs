/*
 * Runs a service definition with named arguments and returns a call result.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceInvoker
{
    Task<ServiceCallResult> InvokeAsync(
        ServiceDefinition service,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default);
}
