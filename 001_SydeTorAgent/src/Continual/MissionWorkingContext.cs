/*
 * Projects a continual objective snapshot into the working-context authority record. The digest
 * hashes the serialized authority, the criteria digest and the steering history together, so a
 * change to any of them changes it.
 */
using System.Text.Json;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Continual;

public static class MissionWorkingContext
{
    public static WorkingContextAuthority Authority(ContinualObjectiveSnapshot objective)
    {
        // Completed receipts count only if they were dispatched, formatted as attempt and call id,
        // so attempt 2 of call c1 gives "2:c1". Started receipts are listed as pending by id.
        // Feedback becomes at most one unresolved issue. SelectedAccounts scope parses every value
        // as a Guid, and Guid.Parse throws on a malformed one. TrustedProfileWide gives null, and
        // any other scope gives an empty set. Steering revision falls back to 0 when there is no
        // mission.
        return new WorkingContextAuthority
        {
            Objective = objective.ObjectiveText,
            Digest = MissionVerification.Digest(JsonSerializer.Serialize(new
            {
                objective.Authority,
                Criteria = MissionVerification.CriteriaDigest(objective),
                objective.SteeringHistory
            })),
            SteeringRevision = objective.Mission?.ConstraintVersion ?? 0,
            MissionStateVersion = objective.Version,
            Constraints = objective.Mission?.Constraints ?? [],
            AcceptanceCriteria = MissionVerification.Criteria(objective)
                .Select(c => JsonSerializer.Serialize(c)).ToArray(),
            CompletedReceiptIds = objective.Receipts
                .Where(r => r.State == ContinualToolReceiptState.Completed && r.WasDispatched)
                .Select(r => $"{r.Attempt}:{r.ToolCallId}").ToArray(),
            PendingCallIds = objective.Receipts
                .Where(r => r.State == ContinualToolReceiptState.Started)
                .Select(r => r.ToolCallId).ToArray(),
            UnresolvedIssues = string.IsNullOrWhiteSpace(objective.ContinuationFeedback)
                ? Array.Empty<string>()
                : [objective.ContinuationFeedback!],
            BudgetReference = objective.Mission?.BudgetReference,
            AllowedSourceAccountIds = objective.Authority.ScopeKind == "SelectedAccounts"
                ? objective.Authority.EffectiveScopeValues.Select(Guid.Parse).ToHashSet()
                : objective.Authority.ScopeKind == "TrustedProfileWide"
                    ? null
                    : []
        };
    }
}
