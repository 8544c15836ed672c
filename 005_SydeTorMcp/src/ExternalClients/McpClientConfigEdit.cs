namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// What <see cref="McpClientConfigFileStore.Update"/> should do with an app's settings file.
/// </summary>
/// <param name="Outcome">
/// Whether anything needs changing at all. It is decided against the settings file as the store
/// has just read it.
/// </param>
/// <param name="Content">
/// The replacement for the settings file, for a <see cref="McpClientConfigEditOutcome.Changed"/> outcome.
/// </param>
/// <param name="Problem">
/// Human-readable, for a <see cref="McpClientConfigEditOutcome.Refused"/> outcome.
/// </param>
public sealed record McpClientConfigEdit(McpClientConfigEditOutcome Outcome, string? Content, string? Problem)
{
    /// <summary>
    /// Ask the store to replace the settings file with <paramref name="content"/>.
    /// </summary>
    public static McpClientConfigEdit Changed(string content)
        => new(McpClientConfigEditOutcome.Changed, content, Problem: null);

    /// <summary>
    /// Nothing needs changing, so the file is left as it is.
    /// </summary>
    public static McpClientConfigEdit Unchanged()
        => new(McpClientConfigEditOutcome.Unchanged, Content: null, Problem: null);

    /// <summary>
    /// Decline to edit, saying why.
    /// </summary>
    public static McpClientConfigEdit Refused(string problem)
        => new(McpClientConfigEditOutcome.Refused, Content: null, problem);
}
