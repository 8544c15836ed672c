/*
 * Immutable records for versioned mission events, target clarification questions with candidate
 * lists, and external dependencies carrying receipt references.
 */
namespace SydeTor.Agent.Continual;

public sealed record MissionEvent(
    Guid ObjectiveId,
    long Version,
    DateTimeOffset AtUtc,
    string Kind,
    string Detail);

public sealed record MissionTargetClarification(
    string Question,
    IReadOnlyList<string> Candidates,
    int AuthorityRevision,
    string? SelectedTarget = null);

/// <summary>
/// Generated record equality compares the receipt-id lists by reference, not by contents; Resolved
/// defaults to false.
/// </summary>
public sealed record MissionExternalDependency(
    MissionDependencyKind Kind,
    string Reference,
    string RequiredChange,
    IReadOnlyList<string> DiagnosticReceiptIds,
    IReadOnlyList<string> AlternativeReceiptIds,
    string? CompletedWork,
    string VerifiedReason,
    string? InteractionId,
    bool Resolved = false);
