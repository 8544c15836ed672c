/*
 * Holds stateless rules for missions: which control commands a status accepts, which tool receipts
 * leave an outcome uncertain, and whether recorded receipts satisfy a mission's evidence
 * requirements. MissingEvidence builds on the others. It first refuses while any receipt needs
 * inspection. Then, for each requirement, it looks for a successful receipt that either comes at
 * or after the last mutating action or has file artifact hashes left unchanged by every later
 * mutation. Expected tool input is matched as a JSON subset.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Continual;

public static class MissionTransitions
{
    /// <summary>
    /// Blocked can be paused but not resumed directly, while Uncertain can be resumed but not
    /// paused. Cancel accepts any non-terminal status, and any other control value is rejected.
    /// </summary>
    public static bool CanControl(ContinualObjectiveStatus status, MissionControl control)
        => control switch
        {
            MissionControl.Pause => status is ContinualObjectiveStatus.NotStarted
                or ContinualObjectiveStatus.Running
                or ContinualObjectiveStatus.WaitingForInput
                or ContinualObjectiveStatus.Blocked,
            MissionControl.Resume => status is ContinualObjectiveStatus.WaitingForInput
                or ContinualObjectiveStatus.Paused
                or ContinualObjectiveStatus.Uncertain,
            MissionControl.Cancel => !ContinualObjectiveStateMachine.IsTerminal(status),
            _ => false,
        };

    /// <summary>
    /// For example, a dispatched write that errored before its local process completed needs
    /// inspection. A read-only call that errored does not, and neither does a completed mutation
    /// without an error.
    /// </summary>
    public static bool NeedsInspection(ContinualToolReceipt receipt)
        => receipt.WasDispatched && receipt.SideEffect != ContinualSideEffectClass.ReadOnly && !receipt.LocalProcessCompleted
            && (receipt.State == ContinualToolReceiptState.Started || receipt.IsError);

    public static string? MissingEvidence(ContinualObjectiveSnapshot objective)
    {
        var mission = objective.Mission;
        // A snapshot with no mission has no evidence requirements, so nothing is reported missing.
        if (mission is null)
            return null;
        if (objective.Receipts.Any(NeedsInspection))
            return "A started operation has an uncertain outcome and needs inspection.";
        // Finds the highest sequence among dispatched mutating receipts, excluding checkpoints so
        // that saving progress does not invalidate earlier evidence. When there are no mutations
        // the value is -1, which every receipt passes.
        var lastMutation = objective.Receipts
            .Where(r => r.WasDispatched && r.SideEffect != ContinualSideEffectClass.ReadOnly
                && r.ToolName != "missions.checkpoint")
            .Select(r => r.Sequence).DefaultIfEmpty(-1).Max();
        foreach (var required in mission.EvidenceRequirements)
        {
            var candidates = objective.Receipts.Where(r => r.ToolName == required.ToolName
                && r.State == ContinualToolReceiptState.Completed
                && !r.IsError
                && r.ArtifactEvidenceError is null
                && !string.IsNullOrWhiteSpace(r.Result)
                && r.WasDispatched
                && (r.Sequence >= lastMutation
                    || (required.BindToFileArtifacts && SameArtifactsAfterLaterActions(r, objective.Receipts)))
                && (!required.MustBeReadOnly || r.SideEffect == ContinualSideEffectClass.ReadOnly)
                && (required.ResultContains is null || r.Result.Contains(required.ResultContains, StringComparison.Ordinal))
                && (required.InputJson is null || EquivalentInput(required.InputJson, r.InputJson)));
            // Requirements are checked in order, so the message names the first unmet one.
            if (!candidates.Any())
                return $"Missing successful acceptance evidence from {required.ToolName}.";
        }
        return null;
    }

    /// <summary>
    /// Evidence must carry at least one artifact hash. Every later dispatched mutation other than a
    /// checkpoint must report exactly the same paths with identical hashes and no artifact error.
    /// When there are no later mutations, the check passes.
    /// </summary>
    private static bool SameArtifactsAfterLaterActions(
        ContinualToolReceipt evidence, IReadOnlyList<ContinualToolReceipt> receipts)
    {
        var hashes = evidence.ArtifactHashes;
        return hashes is { Count: > 0 } && receipts
            .Where(r => r.Sequence > evidence.Sequence && r.WasDispatched
                && r.SideEffect != ContinualSideEffectClass.ReadOnly && r.ToolName != "missions.checkpoint")
            .All(r => r.ArtifactEvidenceError is null
                && r.ArtifactHashes is { } after
                && after.Count == hashes.Count
                && hashes.All(p => after.TryGetValue(p.Key, out var hash) && hash == p.Value));
    }

    /// <summary>
    /// A missing actual input fails, and malformed JSON on either side fails instead of throwing.
    /// </summary>
    internal static bool EquivalentInput(string expected, string? actual)
    {
        if (actual is null)
            return false;
        try
        {
            return Matches(JsonNode.Parse(expected), JsonNode.Parse(actual));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Objects match when every expected property exists in the actual object and matches
    /// recursively, and extra actual properties are ignored. Other nodes, arrays included, must be
    /// deeply equal. So {"path":"a"} matches {"path":"a","force":true}, but ["a"] does not match
    /// ["a","b"].
    /// </summary>
    private static bool Matches(JsonNode? expected, JsonNode? actual)
    {
        if (expected is not JsonObject requiredObject || actual is not JsonObject actualObject)
            return JsonNode.DeepEquals(expected, actual);
        return requiredObject.All(p => actualObject.TryGetPropertyValue(p.Key, out var value) && Matches(p.Value, value));
    }
}
