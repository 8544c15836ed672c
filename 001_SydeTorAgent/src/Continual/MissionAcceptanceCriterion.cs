using System.Text.Json.Serialization;

namespace SydeTor.Agent.Continual;

// ════════════════════════════════════════════════════════════════════════
// CRITERION TYPES
// ════════════════════════════════════════════════════════════════════════

/// <summary>An acceptance criterion for a given mission.</summary>
public sealed record MissionAcceptanceCriterion(
    string Id,
    string Description,
    CriterionValidationMethod Method)
{
    /// <summary>Required evidence kinds for this criterion.</summary>
    public IReadOnlyList<MissionEvidenceKind> RequiredEvidenceKinds { get; init; } =
        [MissionEvidenceKind.ExecutionReceipt];

    /// <summary>Optional: step receipt type that must accompany this criterion.</summary>
    public MissionEvidenceRequirement? Receipt { get; init; }

    /// <summary>Optional: specific JSON output property to check (for OutputPropertyEquals).</summary>
    public string? JsonProperty { get; init; }

    /// <summary>Optional: expected value for OutputPropertyEquals or StructuredCompare.</summary>
    public string? ExpectedJson { get; init; }

    /// <summary>Optional: expected exit code for command-based criteria.</summary>
    public int? ExpectedExitCode { get; init; }
}
