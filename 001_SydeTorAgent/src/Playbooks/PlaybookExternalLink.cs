namespace SydeTor.Agent.Playbooks;

/// <summary>One third-party destination.</summary>
public sealed record PlaybookExternalLink(
    string Label,
    string Url,
    string? Description = null,
    bool IsPrimary = false);
