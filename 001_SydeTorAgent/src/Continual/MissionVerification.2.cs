/*
 * Turns a mission objective into acceptance criteria, checks each deterministic criterion against
 * the latest matching tool receipt, and decides whether a recorded verification run still allows
 * the objective to complete. Criteria and their hashes feed ValidateCompletion. It recomputes the
 * criteria, evidence and output digests, so any change to objective text, constraints, schedule,
 * task corrections, receipts or output makes an earlier run stale. It then requires exactly one
 * supported pass per criterion and reruns Check for every non-semantic one. Supports decides
 * whether the references a pass cites resolve to usable receipts or to the output itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Continual;

/// <summary>Host-owned criterion adjudication and semantic-authority binding.</summary>
public static class MissionVerification
{
    /// <summary>Stable evidence identity bound into assigned criteria and verification runs.</summary>
    public static string Reference(ContinualToolReceipt receipt) =>
        $"receipt:{receipt.ObjectiveId:N}:{receipt.Attempt}:{receipt.ToolCallId}";

    /// <summary>
    /// Names the final output by its hash; Supports accepts this reference only for criteria that
    /// require no evidence kinds.
    /// </summary>
    public static string OutputReference(string output)
    {
        return "output:" + Digest(output);
    }

    /// <summary>
    /// Hashes the whole serialized receipt list, so any added or changed receipt alters the digest
    /// and invalidates runs recorded before it.
    /// </summary>
    public static string EvidenceDigest(ContinualObjectiveSnapshot objective)
    {
        return Digest(JsonSerializer.Serialize(objective.Receipts));
    }

    /// <summary>
    /// Covers the objective text, constraint and reminder fields, task-correction steering entries
    /// and the derived criteria, so editing any of them makes a stored run's CriteriaDigest
    /// mismatch.
    /// </summary>
    public static string CriteriaDigest(ContinualObjectiveSnapshot objective)
    {
        return Digest(JsonSerializer.Serialize(new
        {
            objective.ObjectiveText,
            objective.Mission.ConstraintVersion,
            objective.Mission.Constraints,
            objective.Mission.EvidenceEffectiveAtUtc,
            objective.Mission.EvidenceKnownAtUtc,
            objective.Mission.ReminderDueAtUtc,
            objective.Mission.ReminderDueDate,
            objective.Mission.ReminderTimeZoneId,
            TaskStewardshipCorrections = objective.SteeringHistory.Where(s => s.Kind == AgentSteeringKind.TaskCorrection),
            Criteria = Criteria(objective)
        }));
    }

    /// <summary>
    /// Explicit criteria are used unchanged only when present and not model-authored; otherwise
    /// criteria are synthesized. For example, two evidence requirements and one success criterion
    /// yield four: two receipt criteria, "objective" and one success criterion. Each synthesized id
    /// embeds its index and the first 12 hex characters of its content hash, so editing a
    /// requirement changes its id.
    /// </summary>
    public static IReadOnlyList<MissionAcceptanceCriterion> Criteria(ContinualObjectiveSnapshot objective)
    {
        var m = objective.Mission;
        if (m.AcceptanceCriteria.Count > 0 && !m.PlanIsModelAuthored) return m.AcceptanceCriteria;
        var list = m.EvidenceRequirements.Select((r, i) => new MissionAcceptanceCriterion(
            $"evidence-{i}-{Digest(JsonSerializer.Serialize(r)).Substring(0, 12)}",
            "Observe successful " + r.ToolName, CriterionValidationMethod.Receipt) { Receipt = r }).ToList();
        // Semantic criteria demand execution-receipt evidence only when the mission has evidence
        // requirements; with none, the empty list lets Supports accept the output reference.
        list.Add(new MissionAcceptanceCriterion("objective", objective.ObjectiveText, CriterionValidationMethod.Semantic)
        { RequiredEvidenceKinds = m.EvidenceRequirements.Count == 0 ? Array.Empty<MissionEvidenceKind>() : [MissionEvidenceKind.ExecutionReceipt] });
        list.AddRange(m.SuccessCriteria.Select((s, i) => new MissionAcceptanceCriterion(
            $"success-{i}-{Digest(s).Substring(0, 12)}", s, CriterionValidationMethod.Semantic)
        { RequiredEvidenceKinds = m.EvidenceRequirements.Count == 0 ? Array.Empty<MissionEvidenceKind>() : [MissionEvidenceKind.ExecutionReceipt] }));
        return list;
    }

    /// <summary>
    /// Only criteria with a receipt selector can be checked; others are Inconclusive. Missing or
    /// unusable evidence gives Inconclusive, a contradicting observation gives Fail, and anything
    /// else gives Pass.
    /// </summary>
    public static CriterionEvaluation Check(ContinualObjectiveSnapshot objective, MissionAcceptanceCriterion criterion)
    {
        // Local helper builds every result, including Pass, and cites the receipt whenever one was
        // found.
        CriterionEvaluation Fail(CriterionOutcome outcome, string reason, ContinualToolReceipt? r = null) =>
            new(criterion.Id, outcome, reason, r is null ? Array.Empty<string>() : [Reference(r)]);
        var req = criterion.Receipt;
        if (req is null) return Fail(CriterionOutcome.Inconclusive, "The host criterion has no observation selector.");
        var matches = objective.Receipts.Where(r => r.ToolName == req.ToolName &&
            MissionSteeringPolicy.CanUseReceiptContent(objective, r) &&
            (req.InputJson is null || MissionTransitions.EquivalentInput(req.InputJson, r.InputJson))).ToArray();
        // Only the highest-sequence match is judged, so a later rerun supersedes earlier receipts
        // and an older good receipt cannot rescue a bad latest one.
        var receipt = matches.MaxBy(r => r.Sequence);
        // The latest receipt must belong to this objective, come from no later attempt than the
        // current one, and be dispatched and completed with a completion time not before its
        // start.
        if (receipt is null || receipt.ObjectiveId != objective.Id || receipt.Attempt > objective.AttemptCount ||
            receipt.CompletedAtUtc is null || receipt.CompletedAtUtc < receipt.StartedAtUtc ||
            receipt.State != ContinualToolReceiptState.Completed || !receipt.WasDispatched)
            return Fail(CriterionOutcome.Inconclusive,
                receipt is null ? "Run " + req.ToolName + " to obtain the required observation."
                : "The observation is incomplete or belongs to another mission/attempt.", receipt);
        // A tool error is a definite Fail, unlike missing evidence, which stays Inconclusive.
        if (receipt.IsError) return Fail(CriterionOutcome.Fail, "The executed observation failed; repair the reported error and rerun this check.", receipt);
        if (receipt.ArtifactEvidenceError is not null)
            return Fail(CriterionOutcome.Inconclusive, "The latest observation could not be preserved or independently captured; inspect and reverify it.", receipt);
        // Fails when a read-only receipt is required but not given, when the result is blank, or
        // when the result lacks the required text under an ordinal, case-sensitive match.
        if (req.MustBeReadOnly && receipt.SideEffect != ContinualSideEffectClass.ReadOnly ||
            string.IsNullOrWhiteSpace(receipt.Result) || req.ResultContains is not null && !receipt.Result.Contains(req.ResultContains, StringComparison.Ordinal))
            return Fail(CriterionOutcome.Fail, "The latest observation does not satisfy the assigned selector.", receipt);

        // Reuses the general missing-evidence rule on a copy of the objective restricted to this
        // single requirement.
        var missing = MissionTransitions.MissingEvidence(objective with
        {
            Mission = objective.Mission with { EvidenceRequirements = [req] }
        });
        if (missing is not null) return Fail(CriterionOutcome.Inconclusive, missing, receipt);
        // Artifact evidence needs at least one hash whose value is not "missing".
        if (criterion.RequiredEvidenceKinds.Contains(MissionEvidenceKind.Artifact) &&
            (receipt.ArtifactHashes is null || receipt.ArtifactHashes.Count <= 0 || receipt.ArtifactHashes.Values.All(v => v == "missing")))
            return Fail(CriterionOutcome.Inconclusive, "No host artifact digest supports this criterion.", receipt);
        if (criterion.RequiredEvidenceKinds.Any(k => (k is MissionEvidenceKind.StateObservation or MissionEvidenceKind.Source or MissionEvidenceKind.PersonalState) &&
            !receipt.ObservedStates.Any(s => s.Kind == k)))
            return Fail(CriterionOutcome.Inconclusive, "The host has not captured the required source or durable-state observation.", receipt);

        // The result is parsed as JSON only for postcondition criteria or criteria with an
        // expected exit code.
        if (criterion.Method == CriterionValidationMethod.JsonPostcondition || criterion.ExpectedExitCode is not null)
        {
            try
            {
                var root = JsonNode.Parse(receipt.Result);
                // Either property casing is read. A missing exit code compares as null and fails,
                // and a true timeout fails even when the code matches. For example,
                // {"exitCode":0,"timedOut":false} passes an expected code of 0.
                if (criterion.ExpectedExitCode is { } code &&
                    ((root?["ExitCode"] ?? root?["exitCode"])?.GetValue<int>() != code ||
                    (root?["TimedOut"] ?? root?["timedOut"])?.GetValue<bool>() == true))
                    return Fail(CriterionOutcome.Fail, "The host-observed command exit code does not satisfy the assigned check.", receipt);
                if (criterion.Method == CriterionValidationMethod.JsonPostcondition)
                {
                    if (string.IsNullOrWhiteSpace(criterion.JsonProperty) || criterion.ExpectedJson is null)
                        return Fail(CriterionOutcome.Inconclusive, "The host postcondition is incomplete.", receipt);
                    var value = root;
                    // Walks a dotted path through objects only: "status.phase" reads
                    // root["status"]["phase"], and a missing property or a non-object step is
                    // Inconclusive.
                    foreach (var property in criterion.JsonProperty.Split('.'))
                    { if (value is not JsonObject obj || !obj.TryGetPropertyValue(property, out value)) return Fail(CriterionOutcome.Inconclusive, "The observed state is missing the required property.", receipt); }
                    // A structural comparison. An unparsable ExpectedJson throws, and the catch
                    // below reports it as Inconclusive.
                    if (!JsonNode.DeepEquals(value, JsonNode.Parse(criterion.ExpectedJson)))
                        return Fail(CriterionOutcome.Fail, "The observed durable state differs from the assigned postcondition.", receipt);
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            { return Fail(CriterionOutcome.Inconclusive, "The observation is not a valid typed result.", receipt); }
        }
        return Fail(CriterionOutcome.Pass, "The host observation satisfies the assigned check.", receipt);
    }

    /// <summary>
    /// Returns null when completion is accepted or the objective has no mission; otherwise it
    /// returns the first reason for rejection.
    /// </summary>
    public static string? ValidateCompletion(ContinualObjectiveSnapshot objective,
        MissionVerificationRun? run, string? output)
    {
        if (objective.Mission is null) return null;
        // Unlike Check, the run must match the current attempt exactly, and all three digests are
        // recomputed from current state.
        if (run is null || run.ObjectiveId != objective.Id || run.Attempt != objective.AttemptCount ||
            run.ConstraintVersion != objective.Mission.ConstraintVersion ||
            run.CriteriaDigest != CriteriaDigest(objective) || run.EvidenceDigest != EvidenceDigest(objective) ||
            run.OutputDigest != Digest(output ?? ""))
            return "Current host verification is missing or stale.";
        var criteria = Criteria(objective);
        // Equal total and distinct counts rule out duplicate ids, which keeps the SingleOrDefault
        // below from throwing. Ids that match no criterion surface there as null.
        if (run.Criteria.Count != criteria.Count ||
            run.Criteria.Select(c => c.CriterionId).Distinct().Count() != criteria.Count)
            return "The verifier did not evaluate every assigned criterion exactly once.";
        foreach (var criterion in criteria)
        {
            var result = run.Criteria.SingleOrDefault(c => c.CriterionId == criterion.Id);
            if (result is null || result.Outcome != CriterionOutcome.Pass ||
                !Supports(criterion, result.EvidenceReferences, objective, output ?? ""))
                return "Criterion " + criterion.Id + " lacks a supported pass.";
            // Semantic criteria rest on the stored pass and Supports, while deterministic ones are
            // re-run against current receipts.
            if (criterion.Method != CriterionValidationMethod.Semantic && Check(objective, criterion).Outcome != CriterionOutcome.Pass)
                return "Criterion " + criterion.Id + " no longer passes its deterministic check.";
        }
        return null;
    }

    public static bool Supports(MissionAcceptanceCriterion criterion, IReadOnlyList<string> references,
        ContinualObjectiveSnapshot objective, string output)
    {
        if (references.Count == 0) return false;
        var receipts = objective.Receipts.Where(r => r.ObjectiveId == objective.Id &&
            r.Attempt <= objective.AttemptCount && MissionSteeringPolicy.CanUseReceiptContent(objective, r) &&
            r.WasDispatched && !r.IsError && r.ArtifactEvidenceError is null &&
            r.State == ContinualToolReceiptState.Completed && r.CompletedAtUtc is not null &&
            r.CompletedAtUtc >= r.StartedAtUtc && references.Contains(Reference(r), StringComparer.Ordinal)).ToArray();
        // Every cited reference must resolve to a usable receipt. An unresolved one is tolerated
        // only when it equals the output reference and the criterion requires no evidence kinds.
        if (references.Any(r => receipts.All(receipt => Reference(receipt) != r) &&
            (criterion.RequiredEvidenceKinds.Count > 0 || r != OutputReference(output))))
            return false;
        // Each required kind needs a backing receipt and unknown kinds fail, while an empty kind
        // list passes.
        return criterion.RequiredEvidenceKinds.All(kind => kind switch
        {
            MissionEvidenceKind.ExecutionReceipt => receipts.Any(r => r.WasDispatched && !r.IsError && r.State == ContinualToolReceiptState.Completed),
            MissionEvidenceKind.Artifact => receipts.Any(r => r.ArtifactEvidenceError is null && r.ArtifactHashes is { Count: > 0 } && r.ArtifactHashes.Values.Any(v => v != "missing")),
            MissionEvidenceKind.StateObservation or MissionEvidenceKind.Source or MissionEvidenceKind.PersonalState => receipts.Any(r => r.ArtifactEvidenceError is null && r.ObservedStates.Any(s => s.Kind == kind)),
            _ => false
        });
    }

    /// <summary>
    /// Uppercase hexadecimal of the SHA-256 hash of the UTF-8 bytes, 64 characters long, so
    /// Substring(0, 12) above is always in range.
    /// </summary>
    public static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
