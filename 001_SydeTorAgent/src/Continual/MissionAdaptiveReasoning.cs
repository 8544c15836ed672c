using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Projects the persisted <see cref="ContinualObjectiveSnapshot"/> into the agent's
/// own adaptive model (<see cref="AdaptiveAgentContext"/>): seed the agent with what it
/// has already observed, carry the mission's budget reference, and flag
/// personal-evidence dependence.
/// </summary>
public static class MissionAdaptiveReasoning
{
    /// <summary>
    /// Projects <paramref name="mission"/>'s already-recorded verification history for the
    /// current constraint version into an adaptive context for a fresh runner. Pure — no I/O.
    /// </summary>
    public static AdaptiveAgentContext Create(ContinualObjectiveSnapshot mission)
    {
        // If any criterion requires Source or PersonalState evidence, the whole mission counts as
        // personal, and every observation that is not inconclusive is labelled Personal rather
        // than Task.
        bool personal = MissionVerification.Criteria(mission).Any(c => c.RequiredEvidenceKinds.Any(
            k => k is MissionEvidenceKind.Source or MissionEvidenceKind.PersonalState));
        // Only checks for the current constraint version are kept, ordered by attempt and then
        // time. A check with one Pass and one Fail gives TaskCriterion failure, progress made and
        // acceptance not passed. A check with no criteria passes nothing.
        AdaptiveReasoningObservation[] observations = mission.VerificationHistory
            .Where(v => v.ConstraintVersion == mission.Mission.ConstraintVersion)
            .OrderBy(v => v.Attempt).ThenBy(v => v.AtUtc)
            .Select(v => new AdaptiveReasoningObservation
            {
                WorkId = "host-bound-at-runner",
                Sequence = v.Attempt,
                EvidenceId = $"verification:{v.Attempt}:{v.EvidenceDigest}:{v.OutputDigest}",
                Failure = v.Criteria.Any(c => c.Outcome == CriterionOutcome.Fail) ? AdaptiveFailure.TaskCriterion : AdaptiveFailure.None,
                Evidence = v.Criteria.Any(c => c.Outcome == CriterionOutcome.Inconclusive) ? AdaptiveEvidence.Absent
                    : personal ? AdaptiveEvidence.Personal : AdaptiveEvidence.Task,
                MadeProgress = v.Criteria.Any(c => c.Outcome == CriterionOutcome.Pass),
                AcceptancePassed = v.Criteria.Count > 0 && v.Criteria.All(c => c.Outcome == CriterionOutcome.Pass)
            })
            .ToArray();
        // Tool names are de-duplicated ignoring case, so "Search" and "search" count once.
        return new AdaptiveAgentContext
        {
            PriorObservedToolIds = mission.Receipts.Select(r => r.ToolName).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray(),
            InitialObservations = observations,
            RequiresPersonalEvidence = personal,
            BudgetReference = mission.Mission?.BudgetReference
        };
    }
}
