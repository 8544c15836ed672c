/*
 * Decides whether a mission objective may be reported complete, using host-observed tool receipts
 * rather than model claims. Criteria builds the list of acceptance criteria, and Check tests one
 * receipt-based criterion against the latest matching receipt. ValidateCompletion accepts a
 * verification run only if its digests still match the objective, evidence and output. It then
 * requires a supported pass for each criterion and re-runs Check for every non-semantic one.
 * SavedWorkText serves a stored string in pages, tied together by a hash of the whole text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

public static class MissionVerification
{
    /// <summary>
    /// Produces uppercase hex SHA-256 of the UTF-8 bytes, 64 characters long; the criterion ids
    /// below take only its first 12 characters.
    /// </summary>
    public static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Check emits these strings and Supports matches them ordinally, so the format must stay
    /// identical for both.
    /// </summary>
    public static string Reference(ContinualToolReceipt receipt) =>
        $"receipt:{receipt.ObjectiveId:N}:{receipt.Attempt}:{receipt.ToolCallId}";

    /// <summary>
    /// Lets a criterion with no required evidence kinds cite the final output itself instead of a
    /// receipt.
    /// </summary>
    public static string OutputReference(string output) => "output:" + Digest(output);

    /// <summary>
    /// Any new or changed receipt alters this digest, so a verification run made before it is
    /// rejected as stale.
    /// </summary>
    public static string EvidenceDigest(ContinualObjectiveSnapshot objective) =>
        Digest(JsonSerializer.Serialize(objective.Receipts));

    /// <summary>
    /// Covers goal, constraints, reminder and evidence timestamps, task-correction steering and the
    /// derived criteria, so changing any of them invalidates a stored run.
    /// </summary>
    public static string CriteriaDigest(ContinualObjectiveSnapshot objective) => Digest(JsonSerializer.Serialize(new
    {
        goal = objective.ObjectiveText,
        constraintVersion = objective.Mission.ConstraintVersion,
        constraints = objective.Mission.Constraints,
        evidenceEffectiveAtUtc = objective.Mission.EvidenceEffectiveAtUtc,
        evidenceKnownAtUtc = objective.Mission.EvidenceKnownAtUtc,
        reminderDueAtUtc = objective.Mission.ReminderDueAtUtc,
        reminderDueDate = objective.Mission.ReminderDueDate,
        reminderTimeZoneId = objective.Mission.ReminderTimeZoneId,
        verificationCorrections = objective.SteeringHistory
            .Where(static s => s.Kind == Runtime.AgentSteeringKind.TaskCorrection),
        criteria = Criteria(objective)
    }));

    /// <summary>
    /// Explicit acceptance criteria are used as-is unless the plan is model-authored. Otherwise
    /// criteria are synthesized: one Receipt criterion per evidence requirement, one "objective"
    /// criterion, and one semantic criterion per success criterion. For example, two requirements
    /// and one success criterion yield evidence-0-…, evidence-1-…, objective and success-0-…;
    /// editing a requirement changes its id suffix.
    /// </summary>
    public static IReadOnlyList<MissionAcceptanceCriterion> Criteria(ContinualObjectiveSnapshot objective)
    {
        var mission = objective.Mission;
        if (mission.AcceptanceCriteria.Count > 0 && !mission.PlanIsModelAuthored) return mission.AcceptanceCriteria;
        var criteria = mission.EvidenceRequirements.Select((r, i) =>
            new MissionAcceptanceCriterion($"evidence-{i}-{Digest(JsonSerializer.Serialize(r))[..12]}",
            $"Observe successful {r.ToolName}", CriterionValidationMethod.Receipt) { Receipt = r }).ToList();
        // Semantic criteria demand an execution receipt only when the mission has evidence
        // requirements; with none, the empty kind list lets Supports accept the output reference.
        criteria.Add(new("objective", objective.ObjectiveText, CriterionValidationMethod.Semantic)
        { RequiredEvidenceKinds = mission.EvidenceRequirements.Count == 0
            ? [] : [MissionEvidenceKind.ExecutionReceipt] });
        criteria.AddRange(mission.SuccessCriteria.Select((s, i) =>
            new MissionAcceptanceCriterion($"success-{i}-{Digest(s)[..12]}", s, CriterionValidationMethod.Semantic)
            { RequiredEvidenceKinds = mission.EvidenceRequirements.Count == 0
                ? [] : [MissionEvidenceKind.ExecutionReceipt] }));
        return criteria;
    }

    public static CriterionEvaluation Check(ContinualObjectiveSnapshot objective, MissionAcceptanceCriterion criterion)
    {
        CriterionEvaluation Ev(CriterionOutcome outcome, string reason, ContinualToolReceipt? r = null) => new(
            criterion.Id, outcome, reason, r is null ? [] : [Reference(r)]);
        // Only criteria carrying a receipt selector can be checked by the host.
        if (criterion.Receipt is not { } required) return Ev(CriterionOutcome.Inconclusive, "The host criterion has no observation selector.");
        // A receipt matches on tool name and steering policy, and also on equivalent input when
        // the selector pins an input.
        var receipts = objective.Receipts.Where(r => r.ToolName == required.ToolName
                && MissionSteeringPolicy.CanUseReceiptContent(objective, r)
            && (required.InputJson is null
                || MissionTransitions.EquivalentInput(required.InputJson, r.InputJson)))
            .ToArray();
        // The highest Sequence wins, so a later failing run overrides an earlier success.
        var receipt = receipts.MaxBy(static r => r.Sequence);
        if (receipt is null) return Ev(CriterionOutcome.Inconclusive, $"Run {required.ToolName} to obtain the required observation.");
        // Receipts from earlier attempts of this objective stay usable; an unfinished,
        // undispatched or time-inverted receipt is not.
        if (receipt.ObjectiveId != objective.Id || receipt.Attempt > objective.AttemptCount
            || receipt.CompletedAtUtc is null || receipt.CompletedAtUtc < receipt.StartedAtUtc
            || receipt.State != ContinualToolReceiptState.Completed || !receipt.WasDispatched)
            return Ev(CriterionOutcome.Inconclusive, "The observation is incomplete or belongs to another mission/attempt.", receipt);
        // A reported tool error is a definite Fail, unlike the incomplete cases above, which stay
        // Inconclusive.
        if (receipt.IsError) return Ev(CriterionOutcome.Fail, "The executed observation failed; repair the reported error and rerun this check.", receipt);
        if (receipt.ArtifactEvidenceError is not null) return Ev(CriterionOutcome.Inconclusive, "The latest observation could not be preserved or independently captured; inspect and reverify it.", receipt);
        // Because && binds tighter than ||, the substring test runs only when ResultContains is
        // set, and it is case-sensitive.
        if ((required.MustBeReadOnly && receipt.SideEffect != ContinualSideEffectClass.ReadOnly)
            || string.IsNullOrWhiteSpace(receipt.Result)
            || required.ResultContains is not null && !receipt.Result.Contains(required.ResultContains, StringComparison.Ordinal))
            return Ev(CriterionOutcome.Fail, "The latest observation does not satisfy the assigned selector.", receipt);
        // Narrows the objective copy to this selector alone, so unrelated requirements cannot
        // block this criterion.
        var kindMissing = MissionTransitions.MissingEvidence(objective with
        { Mission = objective.Mission with { EvidenceRequirements = [required] } });
        if (kindMissing is not null) return Ev(CriterionOutcome.Inconclusive, kindMissing, receipt);
        if (criterion.RequiredEvidenceKinds.Contains(MissionEvidenceKind.Artifact))
        {
            // At least one artifact hash must be something other than "missing".
            if (receipt.ArtifactHashes is not { Count: > 0 }
                || receipt.ArtifactHashes.Values.All(v => v == "missing"))
                return Ev(CriterionOutcome.Inconclusive, "No host artifact digest supports this criterion.", receipt);
        }
        // Each required state, source or personal-state kind needs an observed state of that same
        // kind on the receipt.
        if (criterion.RequiredEvidenceKinds.Any(k =>
            (k is MissionEvidenceKind.StateObservation or MissionEvidenceKind.Source
                or MissionEvidenceKind.PersonalState)
            && !receipt.ObservedStates.Any(s => s.Kind == k)))
            return Ev(CriterionOutcome.Inconclusive, "The host has not captured the required source or durable-state observation.", receipt);
        // With no exit code or JSON postcondition, the result is never parsed, so a non-JSON
        // result can still pass.
        if (criterion.Method != CriterionValidationMethod.JsonPostcondition && criterion.ExpectedExitCode is null)
            return Ev(CriterionOutcome.Pass, "The host observation satisfies the assigned check.", receipt);
        // JSON parse errors and wrong-typed GetValue reads are caught below and reported as
        // Inconclusive rather than Fail.
        try
        {
            var value = System.Text.Json.Nodes.JsonNode.Parse(receipt.Result);
            // Either property casing is accepted; a missing exit code compares as null and fails,
            // and a timeout fails even when the code matches.
            if (criterion.ExpectedExitCode is { } expectedExit
                && ((value?["ExitCode"] ?? value?["exitCode"])?.GetValue<int>() != expectedExit
                || ((value?["TimedOut"] ?? value?["timedOut"])?.GetValue<bool>() ?? false)))
                return Ev(CriterionOutcome.Fail, "The host-observed command exit code does not satisfy the assigned check.", receipt);
            if (criterion.Method == CriterionValidationMethod.JsonPostcondition)
            {
                if (string.IsNullOrWhiteSpace(criterion.JsonProperty) || criterion.ExpectedJson is null)
                    return Ev(CriterionOutcome.Inconclusive, "The host postcondition is incomplete.", receipt);
                // Walks a dotted path, reassigning value at each step; for example "status.state"
                // reads status and then state, and any non-object step is Inconclusive.
                foreach (var part in criterion.JsonProperty.Split('.'))
                {
                    if (value is not System.Text.Json.Nodes.JsonObject o || !o.TryGetPropertyValue(part, out value))
                        return Ev(CriterionOutcome.Inconclusive, "The observed state is missing the required property.", receipt);
                }
                // Structural comparison of JSON values; an unparsable ExpectedJson throws
                // JsonException and lands in the catch.
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(value, System.Text.Json.Nodes.JsonNode.Parse(criterion.ExpectedJson)))
                    return Ev(CriterionOutcome.Fail, "The observed durable state differs from the assigned postcondition.", receipt);
            }
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return Ev(CriterionOutcome.Inconclusive, "The observation is not a valid typed result.", receipt);
        }
        return Ev(CriterionOutcome.Pass, "The host observation satisfies the assigned check.", receipt);
    }

    /// <summary>
    /// Returns null when completion is allowed, otherwise a reason. With no mission, nothing is
    /// checked.
    /// </summary>
    public static string? ValidateCompletion(
        ContinualObjectiveSnapshot objective, MissionVerificationRun? run, string output)
    {
        if (objective.Mission is null) return null;
        // Every digest is recomputed now, and a null output is digested as the empty string.
        if (run is null || run.ObjectiveId != objective.Id || run.Attempt != objective.AttemptCount
            || run.ConstraintVersion != objective.Mission.ConstraintVersion
            || run.CriteriaDigest != CriteriaDigest(objective)
            || run.EvidenceDigest != EvidenceDigest(objective)
            || run.OutputDigest != Digest(output ?? "")) return "Current host verification is missing or stale.";
        var criteria = Criteria(objective);
        // Equal total and distinct counts together rule out duplicate ids, which also keeps
        // SingleOrDefault below from throwing.
        if (run.Criteria.Count != criteria.Count
            || run.Criteria.Select(static c => c.CriterionId).Distinct().Count() != criteria.Count)
            return "The verifier did not evaluate every assigned criterion exactly once.";
        foreach (var criterion in criteria)
        {
            // An id the run never evaluated comes back null here and fails.
            var evaluation = run.Criteria.SingleOrDefault(c => c.CriterionId == criterion.Id);
            if (evaluation is null || evaluation.Outcome != CriterionOutcome.Pass
                || !Supports(criterion, evaluation.EvidenceReferences, objective, output ?? ""))
                return $"Criterion {criterion.Id} lacks a supported pass.";
            // Host checks are deterministic: a model evaluation cannot override the
            // freshly observed host result.
            if (criterion.Method != CriterionValidationMethod.Semantic
                && Check(objective, criterion).Outcome != CriterionOutcome.Pass)
                return $"Criterion {criterion.Id} no longer passes its deterministic check.";
        }
        return null;
    }

    /// <summary>
    /// True only if references are non-empty and each resolves to a usable receipt of this
    /// objective. The output reference is also accepted, but only for criteria that require no
    /// evidence kinds. Every required kind must then be met by some cited receipt.
    /// </summary>
    public static bool Supports(
        MissionAcceptanceCriterion criterion,
        IReadOnlyList<string> references,
        ContinualObjectiveSnapshot objective,
        string output)
    {
        if (references.Count == 0) return false;
        var receipts = objective.Receipts.Where(r =>
            r.ObjectiveId == objective.Id && r.Attempt <= objective.AttemptCount
            && MissionSteeringPolicy.CanUseReceiptContent(objective, r)
            && r.WasDispatched && !r.IsError
            && r.ArtifactEvidenceError is null
            && r.State == ContinualToolReceiptState.Completed
            && r.CompletedAtUtc is { } completedAt && completedAt >= r.StartedAtUtc
            && references.Contains(Reference(r), StringComparer.Ordinal)).ToArray();
        // For example, a criterion requiring ExecutionReceipt that cites only the output reference
        // is rejected here.
        if (references.Any(r => !receipts.Any(receipt => Reference(receipt) == r)
            && (criterion.RequiredEvidenceKinds.Count != 0 || r != OutputReference(output))))
            return false;
        // All over an empty kind list is true; an unrecognized kind is false.
        return criterion.RequiredEvidenceKinds.All(kind => kind switch
        {
            MissionEvidenceKind.ExecutionReceipt => receipts.Any(static r => r.WasDispatched && !r.IsError
                && r.State == ContinualToolReceiptState.Completed),
            MissionEvidenceKind.Artifact => receipts.Any(static r =>
                r.ArtifactEvidenceError is null
                && r.ArtifactHashes is { Count: > 0 }
                && r.ArtifactHashes.Values.Any(v => v != "missing")),
            MissionEvidenceKind.StateObservation or MissionEvidenceKind.Source or MissionEvidenceKind.PersonalState =>
                receipts.Any(r => r.ArtifactEvidenceError is null && r.ObservedStates.Any(s => s.Kind == kind)),
            _ => false
        });
    }
}

/// <summary>
/// NextOffset is null on the last page; Sha256 covers the whole text, not just this page.
/// </summary>
public sealed record SavedWorkTextPage(
    string Text, int Offset, int TotalLength, int? NextOffset, string Sha256);

public static class SavedWorkText
{
    /// <summary>
    /// Page one starts at offset 0 with no hash; each later call must pass the previous page's
    /// Sha256, and a mismatch makes the caller restart.
    /// </summary>
    public static SavedWorkTextPage Read(string? value, int offset, string? expectedSha256 = null)
    {
        // Null is read as empty text, and the hash is recomputed over the full value on every
        // call.
        value ??= "";
        var sha256 = ContinualDeliveryEvidence.OutputDigest(value);
        // Offset equal to the length is allowed and yields an empty final page.
        if (offset < 0 || offset > value.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset > 0 && expectedSha256 is null) throw new ArgumentException("Continue with the content hash from the previous page.");
        if (expectedSha256 is not null && !string.Equals(expectedSha256, sha256, StringComparison.Ordinal))
            throw new InvalidOperationException("Saved text changed. Restart at offset zero.");
        // Adds in long so an offset near int.MaxValue cannot overflow before clamping.
        var end = (int)Math.Min(value.Length, (long)offset + ContinualReceiptHistory.ChunkCharacters);
        // Backs off one character so a surrogate pair is never split across pages; the low half
        // starts the next page.
        if (end < value.Length && end > offset && char.IsHighSurrogate(value[end - 1]) && char.IsLowSurrogate(value[end])) end--;
        return new(value[offset..end], offset, value.Length, end >= value.Length ? null : end, sha256);
    }
}
