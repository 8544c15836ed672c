/*
 * Immutable records hold agent library data: offered sources, a chosen source with an account
 * label, a bound source, and an agent's setup and draft. Setup and draft share template, name,
 * sources and cron fields, and the draft adds version, instructions, a customization flag and
 * notes.
 */
namespace SydeTor.Agent.Library;

public sealed record AgentLibrarySourceOption(
    string Id,
    string Name,
    string HomeUrl);

public sealed record AgentLibrarySourceSelection(
    string SourceId,
    string AccountLabel);

/// <summary>
/// SourceId is a Guid here, while a selection keeps its source id as a string.
/// </summary>
public sealed record AgentLibrarySourceBinding(
    string ProviderId,
    string AccountLabel,
    Guid SourceId,
    string HomeUrl);

public sealed record AgentLibrarySetup
{
    /// <summary>
    /// Unset properties default to an empty string or an empty list, not null.
    /// </summary>
    public string TemplateId { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<AgentLibrarySourceSelection> Sources { get; init; } = [];
    public string CronExpression { get; init; } = "";
    public bool CustomizeWithAi { get; init; }
    public string CustomizationRequest { get; init; } = "";
}

public sealed record AgentLibraryDraft
{
    public string TemplateId { get; init; } = "";
    public string TemplateVersion { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<AgentLibrarySourceSelection> Sources { get; init; } = [];
    public string CronExpression { get; init; } = "";
    public string Instructions { get; init; } = "";
    public bool WasCustomized { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
}
