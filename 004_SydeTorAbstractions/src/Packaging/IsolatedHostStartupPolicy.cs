/*
 * Builds the startup policy from an explicit setting string. Only the values "1" or "true" turn on
 * isolation, and isolation switches off automatic maintenance.
 */
namespace SydeTor.Abstractions.Packaging;

/// <summary>
/// Process-level startup behavior. Test and rehearsal instances set Isolated so startup
/// does not create or mutate the installed-host operating system identity.
/// </summary>
public sealed record IsolatedHostStartupPolicy(bool Isolated)
{
    public static IsolatedHostStartupPolicy Normal { get; } = new(false);

    public bool AutomaticMaintenanceAllowed => !Isolated;

    /// <summary>
    /// Surrounding whitespace is ignored and "true" matches in any case. Null, empty, or any other
    /// text, such as "yes", gives a non-isolated policy.
    /// </summary>
    public static IsolatedHostStartupPolicy FromExplicitValue(string? value)
    {
        return new IsolatedHostStartupPolicy(
            string.Equals(value?.Trim(), "1", StringComparison.Ordinal) ||
            string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase));
    }
}
