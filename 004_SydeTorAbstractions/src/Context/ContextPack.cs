/*
 * The compiled context pack and its parts: cited sources, the items drawn from them, the coverage
 * the lanes reached and the audit verdict. Items cite sources by id, so a merge may rename ids
 * with a with-expression as long as the citations are remapped too.
 */
namespace SydeTor.Abstractions.Context;

/// <summary>Context compiled for one request.</summary>
public sealed record ContextPack
{
    public string Purpose { get; init; } = "";
    public string Audience { get; init; } = "";
    public IReadOnlyList<ContextItem> Items { get; init; } = [];
    public IReadOnlyList<ContextSource> Sources { get; init; } = [];
    public ContextPackCoverage Coverage { get; init; } = new();
    public ContextPackAuditResult? Audit { get; init; }

    /// <summary>True when the audit found a failure that must stop the pack from being used.</summary>
    public bool HasBlockingAuditFailure => Audit?.IsBlocking == true;
}

/// <summary>One piece of context, citing the sources it came from.</summary>
public sealed record ContextItem
{
    public string Id { get; init; } = "";
    public string Text { get; init; } = "";
    public IReadOnlyList<string> SourceIds { get; init; } = [];
}

/// <summary>A cited source; Uri or RecordId locate it when present, otherwise its Id does.</summary>
public sealed record ContextSource
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Uri { get; init; }
    public string? RecordId { get; init; }
    public string? Title { get; init; }
}

/// <summary>What the retrieval lanes covered: collection freshness, known gaps and the overall status.</summary>
public sealed record ContextPackCoverage
{
    public string Status { get; init; } = "no-evidence";
    public string SourceValidation { get; init; } = "not-validated";
    public IReadOnlyList<ContextCollectionFreshness> Collections { get; init; } = [];
    public IReadOnlyList<string> Gaps { get; init; } = [];
}

/// <summary>Verdict of a context pack audit.</summary>
public sealed record ContextPackAuditResult
{
    public bool IsBlocking { get; init; }
    public IReadOnlyList<string> Findings { get; init; } = [];
}

/// <summary>Compiler limits a request may tighten; Default applies when a caller sets none.</summary>
public sealed record ContextPolicy
{
    public static ContextPolicy Default { get; } = new();
}
