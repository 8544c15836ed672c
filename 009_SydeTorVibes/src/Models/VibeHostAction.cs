/*
 * Describes an action an app adds to a host extension point, with the context it needs and the
 * handler it invokes.
 */
namespace SydeTor.Vibes.Models;

public sealed class VibeHostAction
{
    public string Id { get; set; } = string.Empty;

    public string ExtensionPoint { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string? Icon { get; set; }

    public List<string> RequiresContext { get; set; } = [];

    public VibeHostActionInvocation Action { get; set; } = new();
}

public sealed class VibeHostActionInvocation
{
    public string Kind { get; set; } = VibeHostActionKinds.BuiltIn;

    public string Handler { get; set; } = string.Empty;

    /// <summary>
    /// Argument names match regardless of case, so "Path" and "path" name the same entry.
    /// </summary>
    public Dictionary<string, string> Args { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
