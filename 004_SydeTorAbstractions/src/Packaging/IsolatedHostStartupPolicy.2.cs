/*
 * Decides from an explicit setting whether the host runs isolated: only a trimmed "1" or
 * case-insensitive "true" counts, and isolation disables automatic maintenance.
 */
namespace SydeTor.Abstractions.Packaging;

public sealed record IsolatedHostStartupPolicy(bool Isolated)
{
    public static IsolatedHostStartupPolicy Normal { get; } = new(false);

    public bool AutomaticMaintenanceAllowed => !Isolated;

    public static IsolatedHostStartupPolicy FromExplicitValue(string? value) =>
        new(string.Equals(value?.Trim(), "1", StringComparison.Ordinal)
            || string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase));
}
