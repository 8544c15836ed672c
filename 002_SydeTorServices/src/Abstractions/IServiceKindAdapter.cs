namespace SydeTor.Services.Abstractions;

/// <summary>
/// One service kind's adapter — the seam the hub routes through to stay a thin
/// dispatcher. Adding a kind means adding an adapter, not editing the host.
/// </summary>
public interface IServiceKindAdapter
{
    /// <summary>The service kind this adapter dispatches.</summary>
    ServiceKind Kind { get; }
    /// <summary>Executes a service of its kind with the binder's argument map.</summary>
    Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default);
}
