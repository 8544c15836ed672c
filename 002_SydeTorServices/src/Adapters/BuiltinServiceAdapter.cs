using System.Collections.Concurrent;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Runs services the host implements in code. The host binds each handler name with
/// <see cref="Register"/>; a built-in service names its handler in its <c>handler</c> config
/// (falling back to its own name).
/// </summary>
public sealed class BuiltinServiceAdapter : IServiceKindAdapter
{
    private readonly ConcurrentDictionary<string, Func<IReadOnlyDictionary<string, object?>, CancellationToken, Task<ServiceCallResult>>> _handlers =
        new(StringComparer.OrdinalIgnoreCase);

    public ServiceKind Kind => ServiceKind.Builtin;

    /// <summary>Binds <paramref name="handler"/> to a name; a later binding of the same name replaces it.</summary>
    public void Register(string name, Func<IReadOnlyDictionary<string, object?>, CancellationToken, Task<ServiceCallResult>> handler) =>
        _handlers[name] = handler;

    public Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        var name = service.Config.GetValueOrDefault("handler");
        if (string.IsNullOrWhiteSpace(name)) name = service.Name;
        return _handlers.TryGetValue(name, out var handler)
            ? handler(args, ct)
            : Task.FromResult(ServiceCallResult.Fail($"No built-in handler named '{name}' is registered in this host."));
    }
}
