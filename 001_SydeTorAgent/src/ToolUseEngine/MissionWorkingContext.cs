/*
 * Builds a WorkingContextAuthority from a continual objective snapshot. It carries over the
 * objective text, steering and state versions, constraints, serialized acceptance criteria,
 * receipt ids sorted by state, continuation feedback, the budget reference and the allowed source
 * accounts.
 */
using System;
using System.Linq;
using System.Text.Json;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.ToolUseEngine;

public static class MissionWorkingContext
{
    /// <summary>
    /// Without a mission, revision is 0 and constraints are empty. Completed receipts count only if
    /// dispatched, as "attempt:callId", so attempt 2 of call t1 gives "2:t1". Selected-account
    /// scopes parse every value as a Guid, throwing on any that isn't one; profile-wide scope
    /// yields null and other scopes an empty set.
    /// </summary>
    public static WorkingContextAuthority Authority(ContinualObjectiveSnapshot objective) => new()
    {
        Objective = objective.ObjectiveText,
        Digest = MissionVerification.Digest(JsonSerializer.Serialize(new { objective.Authority, ContractDigest = MissionVerification.CriteriaDigest(objective), History = objective.SteeringHistory })),
        SteeringRevision = objective.Mission?.ConstraintVersion ?? 0, MissionStateVersion = objective.Version, Constraints = objective.Mission?.Constraints ?? [], AcceptanceCriteria = MissionVerification.Criteria(objective).Select(c => JsonSerializer.Serialize(c)).ToArray(),
        CompletedReceiptIds = objective.Receipts.Where(r => r.State == ContinualToolReceiptState.Completed && r.WasDispatched).Select(r => $"{r.Attempt}:{r.ToolCallId}").ToArray(),
        PendingCallIds = objective.Receipts.Where(r => r.State == ContinualToolReceiptState.Started).Select(r => r.ToolCallId).ToArray(),
        UnresolvedIssues = objective.ContinuationFeedback is { Length: > 0 } feedback ? [feedback] : [],
        BudgetReference = objective.Mission?.BudgetReference,
        AllowedSourceAccountIds = objective.Authority.ScopeKind == ObjectiveSourceScopeNames.SelectedAccounts ? objective.Authority.EffectiveScopeValues.Select(Guid.Parse).ToHashSet() : objective.Authority.ScopeKind == ObjectiveSourceScopeNames.TrustedProfileWide ? null : []
    };
}
