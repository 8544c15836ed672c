using System.Text.Json;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// A repair request for a failed crystal. Captures the failing revision,
/// the failing step, the observed step outcomes, and the previous
/// crystal content.
/// </summary>
public sealed record CrystalRepairPacket(
    string Slug,
    string Name,
    string? Description,
    Guid? FailedRevisionId,
    string? FailureCode,
    int? FailedStepIndex,
    string? FailedStepId,
    IReadOnlyList<CrystalStepOutcome> ObservedOutcomes,
    CrystalDocument PreviousDefinition);
