using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace SydeTor.Agent.Runtime;

public sealed record AdmissionResolvedProfile(
    ResolvedProfile Resolved,
    bool ExactRequestedProfile,
    bool WorkspaceBindingRequired,
    bool WorkspaceBindingKnown,
    bool WorkspaceBound);

public interface IToolInvocationGuard
{
    Task<ToolGuardDecision> InspectAsync(ToolInvocationRequest request, CancellationToken ct = default);

    /// <summary>
    /// True when the guard's block verdicts for read-only calls carry genuine
    /// policy value (e.g. a "do not repeat the failing batch" loop guard). The
    /// read-only fast path uses this to skip the guard entirely when it has no
    /// policy of its own, so hosts that keep real read-only blocks enabled keep
    /// their protection. Default <c>false</c> — most guards are effect-scoped.
    /// </summary>
    bool InspectsReadOnlyCalls => false;
}

/// <summary>
/// One tool invocation about to be dispatched, as seen by
/// <see cref="IToolInvocationGuard"/>.
/// </summary>
public sealed record ToolInvocationRequest(
    string ToolId,
    ToolSideEffect EffectiveSideEffect,
    object Input,
    string ConversationId,
    IReadOnlyList<ChatMessage>? Transcript = null,
    string? SystemPrompt = null)
{
    /// <summary>
    /// True when the caller is not approving and is not about to dispatch: the
    /// request only probes a read-only call's loop-guard signature, and its
    /// verdict is not the call's answer. Default <c>false</c>.
    /// </summary>
    public bool ReadOnlyLoopCheckOnly { get; init; }

    public IReadOnlySet<string>? ReadOnlyToolIds { get; init; }

    public System.Text.Json.Nodes.JsonObject? RawInput { get; init; }
}

public sealed record ToolGuardDecision(
    bool Allowed,
    string? BlockReason,
    /// <summary>True when an Allowed decision should be escalated to the human
    /// (the approval channel). The guard itself never bypasses approval;
    /// it just raises the stakes of an allowed call.</summary>
    bool RequiresApproval = false)
{
    /// <summary>True when Allowed=false is a corrective redirect
    /// (a recovery steer), not a safety/policy block.</summary>
    public bool IsRecoveryRedirect { get; init; }

    public static ToolGuardDecision Allow() => new(true, null);

    public static ToolGuardDecision Block(string reason) => new(false, reason);

    /// <summary>A corrective blocked redirect: still blocks the call with the
    /// reason as the tool result, but is flagged as a recovery steer rather than
    /// a policy block.</summary>
    public static ToolGuardDecision Redirect(string reason) =>
        new(false, reason) { IsRecoveryRedirect = true };

    /// <summary>Allow the call but require human approval — a deliberate escalation.</summary>
    public static ToolGuardDecision Escalate(string reason) => new(true, reason, RequiresApproval: true);
}

/// <summary>
/// Minimal turn-scoped identity: the turn id, the profile it runs under and
/// the UTC time the turn started.
/// </summary>
public sealed record TurnMappingContext(
    string TurnId,
    Guid ProfileId,
    string ProfileName,
    DateTime TurnStartUtc);

/// <summary>
/// Verified human input bound to the caller-issued request ID, with a reason
/// code and the evidence references that back it.
/// </summary>
public sealed record MissionVerifiedInput(
    string CallerRequestId,
    string ReasonCode,
    IReadOnlyList<string> EvidenceReferences);

/// <summary>
/// Gates every mission-originated external input route on evidence bound to its
/// caller-issued request ID.
/// </summary>
public static class MissionInteractionBoundary
{
    public static async Task CheckAsync(
        string callerRequestId, string source, string? prompt, CancellationToken ct)
    {
        var turn = AsyncLocalCurrentTurnContextAccessor.Ambient;
        // With no ambient turn or no mission objective, the boundary does nothing.
        if (turn?.MissionObjectiveId is null) return;
        // The fence runs before the evidence check, so even verified input fails when the host
        // fence is missing or throws.
        await (turn.ValidateMissionExecution ??
            throw new InvalidOperationException(
                "Mission input route requires its durable execution fence."))(ct);
        var verified = turn.VerifiedMissionInput;
        // Evidence passes only for the exact caller request ID, with a non-blank reason code and
        // at least one evidence reference; evidence for another request never carries over.
        if (verified is not null &&
            verified.CallerRequestId == callerRequestId &&
            !string.IsNullOrWhiteSpace(verified.ReasonCode) &&
            verified.EvidenceReferences.Count > 0)
        {
            return;
        }
        // Recording is optional on this route, unlike the consent policy, which throws when it is
        // absent.
        if (turn.RecordMissionPermissionAttempt is { } record)
        {
            /// <summary>
            /// The flag stored with the attempt is true for a routine confirmation prompt or a
            /// bounded invocation; it does not let the call through.
            /// </summary>
            await record(source,
                MissionInterruptionPolicy.IsRoutineConfirmation(prompt) || turn.MissionInvocationIsBounded,
                ct);
        }
        // Always reached when the evidence check fails, even after an attempt was recorded as
        // allowed, so the route is suppressed either way.
        throw new MissionActionSkippedException(
            "Unverified human-input gate suppressed. Continue independent work, inspect failures and " +
            "exhaust authorized alternatives; routine work does not need renewed permission.");
    }
}

/// <summary>Answers permission consent requests during mission turns; outside a mission it returns <c>null</c>.</summary>
public sealed class MissionPermissionConsentPolicy : IPermissionConsentPolicy
{
    /// <summary>
    /// Mission turns record every consent gate as a durable attempt and approve it
    /// once only when the request belongs to the turn's conversation and the
    /// invocation is bounded; otherwise the gate is refused.
    /// </summary>
    public async Task<PermissionConsentResult?> EvaluateAsync(
        PermissionConsentRequest request, CancellationToken ct)
    {
        var turn = AsyncLocalCurrentTurnContextAccessor.Ambient;
        // A null result means this policy gives no answer outside a mission.
        if (turn?.MissionObjectiveId is null) return null;
        await (turn.ValidateMissionExecution ??
            throw new InvalidOperationException(
                "Mission consent route requires the host execution fence."))(ct);
        if (turn.RecordMissionPermissionAttempt is not { } record)
            throw new InvalidOperationException(
                "Mission consent route requires durable interruption recording.");
        var sameSession = request.SessionId == turn.ConversationId;
        // Approval needs both the turn's own conversation and a bounded invocation; either alone
        // is refused.
        var allowed = sameSession && turn.MissionInvocationIsBounded;
        // The attempt is recorded, keyed as "SkillId.FunctionName", before any result is returned;
        // if recording throws, no consent is given.
        await record($"{request.SkillId}.{request.FunctionName}", allowed, ct);
        // Once scope keeps a mission approval from persisting past this single call.
        return new PermissionConsentResult { Approved = allowed, Scope = PermissionGrantScope.Once };
    }

}
