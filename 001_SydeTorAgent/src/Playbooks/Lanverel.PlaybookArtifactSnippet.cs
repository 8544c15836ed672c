namespace SydeTor.Agent.Playbooks;

/// <summary>Copyable wiring pasted by the CRM user into Zapier, n8n, DocuSign, etc. — never into chat.</summary>
public sealed record PlaybookArtifactSnippet(
    string Label,
    string Format,
    string Content,
    string? HelpNote = null);
