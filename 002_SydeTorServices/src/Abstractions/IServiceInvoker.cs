using SydeTor.Abstractions.Security;

namespace SydeTor.Services.Abstractions;

/// <summary>
/// The credential-resolved dispatch surface a service kind adapter calls. This is
/// the service kind's role boundary: adapters are constructed with this
/// interface, never with the whole catalog, so the credential-injection family
/// physically cannot reach cataloguing, persistence, provider bootstrap, or
/// introspection. Implementations apply <see cref="ServiceAccessGuard"/> before
/// every dispatch; no adapter holds a raw transport, so an allowlist decision
/// cannot be bypassed by resolving a secret first.
/// </summary>
public interface IServiceInvoker
{
    /// <summary>Executes a service other than a C# service, with credentials resolved here.</summary>
    Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default);
}
