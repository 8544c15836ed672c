namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// What could be said about a client's settings file.
/// </summary>
/// <param name="IsValid">
/// Whether the file was read safely. Display an invalid inspection as its
/// <see cref="Problem"/> rather than as a list of servers.
/// </param>
/// <param name="Problem">
/// Human-readable reason the file could not be read.
/// </param>
/// <param name="HasEntry">
/// Whether the entry is present.
/// </param>
/// <param name="Entry">
/// The entry, when it could be read; otherwise <c>null</c>.
/// </param>
/// <param name="CanEdit">
/// Whether the entry may be replaced.
/// </param>
public sealed record McpClientConfigInspection(
    bool IsValid,
    string? Problem,
    bool HasEntry,
    McpServerLaunchEntry? Entry,
    bool CanEdit)
{
    /// <summary>
    /// Settings that could not be read safely at all.
    /// </summary>
    public static McpClientConfigInspection Invalid(string problem)
        => new(IsValid: false, problem, HasEntry: false, Entry: null, CanEdit: false);
}
