namespace SydeTor.Skills.Models;

/// <summary>
/// Represents the context for skill function execution.
/// </summary>
public class SkillExecutionContext
{
    /// <summary>Parameters to pass to the function.</summary>
    public Dictionary<string, object> Parameters { get; init; } = new();

    /// <summary>The user ID executing the skill.</summary>
    public string? UserId { get; init; }

    /// <summary>The session ID for the current interaction.</summary>
    public string? SessionId { get; init; }

    /// <summary>Permissions that have been granted to this execution.</summary>
    public IReadOnlyList<string> GrantedPermissions { get; init; } = Array.Empty<string>();

    /// <summary>Whether the skill is allowed to execute outside its sandbox.</summary>
    public bool AllowSandboxEscape { get; init; }

    /// <summary>Correlation ID for tracing across skill invocations.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>Cancellation token for the execution.</summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>Additional metadata passed to the skill.</summary>
    public Dictionary<string, string> Metadata { get; init; } = new();

    /// <summary>Gets a parameter value with type conversion.</summary>
    public T? GetParameter<T>(string name, T? defaultValue = default)
    {
        // An absent name returns defaultValue; lookup uses the Parameters dictionary's own
        // comparer.
        if (!Parameters.TryGetValue(name, out var value))
            return defaultValue;

        // A value already of type T is returned as is, without conversion.
        if (value is T typed)
            return typed;

        try
        {
            // IConvertible values are converted using the current culture, so a string such as
            // "42" becomes 42 for int.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            // Format, overflow and invalid-cast failures all fall back to defaultValue instead of
            // throwing.
            return defaultValue;
        }
    }

    /// <summary>Checks if a permission has been granted.</summary>
    public bool HasPermission(string permissionId) =>
        GrantedPermissions.Contains(permissionId, StringComparer.OrdinalIgnoreCase);

    /// <summary>Checks if a permission has been granted.</summary>
    public bool HasPermission(SkillPermission permission) =>
        HasPermission(permission.PermissionId);
}
