using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>
/// Which model runs delegated work: the chosen candidate, how the task was classed and why, and the
/// decision connection that answered. TaskDelegationAccepted is true only when a local worker was
/// chosen for routine work.
/// </summary>
public sealed record DelegatedModelDecision(
    ModelDecisionCandidate Selected,
    DelegationTaskClass TaskClass,
    string Reason,
    string DecisionProvider,
    string DecisionModel,
    bool TaskDelegationAccepted);
