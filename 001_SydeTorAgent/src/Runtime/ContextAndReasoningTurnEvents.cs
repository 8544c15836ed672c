/*
 * Defines two turn events, both keyed by turn id through TurnEvent: one reports a working-context
 * continuation and one reports an adaptive change of reasoning route.
 */
namespace SydeTor.Agent.Runtime;

public sealed record WorkingContextContinuation(
    string TurnId,
    long Generation,
    string Mode,
    string Reason) : TurnEvent(TurnId);

public sealed record AdaptiveReasoningChanged(
    string TurnId,
    Guid DecisionId,
    string Action,
    string Outcome,
    string Reason,
    string? PreviousProvider,
    string? PreviousModel,
    string Provider,
    string Model,
    string Effort) : TurnEvent(TurnId);
