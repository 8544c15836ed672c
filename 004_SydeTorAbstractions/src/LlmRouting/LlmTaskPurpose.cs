namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// The classes of worker task the selection pair names, orthogonal to the
/// capability flags a worker request carries. Summarization and assembly are
/// meaning-preserving transformations over material the caller already holds;
/// reasoning derives new meaning and keeps the reasoning decision row.
/// </summary>
public enum LlmTaskPurpose
{
    /// <summary>No specific purpose — the caller accepts any passing candidate.</summary>
    Unspecified,

    /// <summary>Meaning-preserving condensation (summary, consolidation).</summary>
    Summarization,

    /// <summary>Meaning-preserving reversible record assembly.</summary>
    Assembly,

    /// <summary>Meaning derivation; the reasoning decision row gates candidacy.</summary>
    Reasoning,
}
