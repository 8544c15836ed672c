/*
 * Invokes services of the single ServiceKind that the Kind property reports.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceKindAdapter
{
    ServiceKind Kind { get; }

    Task<ServiceCallResult> InvokeAsync(
        ServiceDefinition service,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default);
}
