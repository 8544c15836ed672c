/*
 * Immutable records carry the data for starting a continual objective and for asking whether its
 * final output is accepted. A request bundles the objective text, the output and the tool
 * receipts, and a verdict type holds the outcome with optional evidence flags.
 */
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Continual;

public sealed record ContinualObjectiveStart
{
    /// <summary>
    /// Each instance built without an explicit Id gets a new Guid, so two starts never share an Id
    /// by default.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Surface { get; init; }
    public required string PartitionKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public required string ConversationId { get; init; }
    public required string ExecutorKey { get; init; }
    public string? ExecutorPayloadJson { get; init; }
    public MissionDefinition? Mission { get; init; }
    public MissionCheckpoint? Checkpoint { get; init; }
    public Guid? InitialTurnId { get; init; }
    public required string ObjectiveText { get; init; }
    public required string ObjectiveSummary { get; init; }
    public required ContinualObjectiveAuthority Authority { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
}

public sealed record ContinualAcceptanceVerdict(
    ContinualAcceptanceOutcome Outcome,
    string? Reason = null)
{
    /// <summary>
    /// Delivered is one shared instance with no Reason; callers can derive variants with `with`
    /// without changing it.
    /// </summary>
    public static readonly ContinualAcceptanceVerdict Delivered = new(ContinualAcceptanceOutcome.Delivered);

    /// <summary>
    /// System.Text.Json leaves this property out of the output when it is null instead of writing
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostCompletionReceiptsSha256 { get; init; }
    public MissionVerificationRun? Verification { get; init; }
    public bool NoEffectConfirmed { get; init; }
    public bool EvaluationUnavailable { get; init; }
}

public sealed record ContinualAcceptanceRequest(
    Guid ObjectiveId,
    string ObjectiveText,
    string FinalOutput,
    IReadOnlyList<ContinualToolReceipt> Receipts,
    bool HasPossibleSideEffects,
    string? Provider = null,
    string? Model = null)
{
    public ContinualObjectiveSnapshot? Objective { get; init; }
    public bool UseHostReceiptResolutions { get; init; }
    public string? HostPriorOutcomeSummary { get; init; }
    public bool RequireExactRoute { get; init; }
    /// <summary>
    /// When an initializer does not set it, the provenance is RouteAndModelOverride.
    /// </summary>
    public LlmOverrideProvenance ExactRouteProvenance { get; init; }
        = LlmOverrideProvenance.RouteAndModelOverride;
    public bool UseProviderInvocationBudget { get; init; }
}
