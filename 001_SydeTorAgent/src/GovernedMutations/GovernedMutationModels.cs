namespace SydeTor.Agent.GovernedMutations;

/// <summary>Dry-run result for a native or custom framework mutation.</summary>
public sealed record GovernedMutationPreview(
    bool IsValid,
    string Error,
    string EntityType,
    GovernedMutationOperation Operation,
    long? RecordId,
    bool WillCreate,
    IReadOnlyList<GovernedMutationFieldChange> Changes,
    string? PlanToken = null,
    string? RecordLink = null);

/// <summary>Result of an applied native or custom framework mutation.</summary>
public sealed record GovernedMutationResult(
    bool Ok,
    string Error,
    string EntityType,
    long? RecordId,
    bool Created,
    string? RecordLink,
    IReadOnlyList<GovernedMutationFieldChange> Changes);
