/*
 * Each step-level call receives the same inputs: a CrystalStep or its tool id, plus the step's
 * materialized JsonObject arguments. So side-effect classification, command inspection and
 * authorization all judge identical concrete values. ResolveEffectiveSideEffect returns a
 * CrystalSideEffect, the type AuthorizeStepAsync takes as its effectiveSideEffect. A
 * CrystalAuthorizationDecision carries the verdict, and DispatchToolAsync reports through
 * CrystalToolExecutionResult.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Only VerifierId, WorkspaceRoot, GetTool, ResolveEffectiveSideEffect, AuthorizeStepAsync and
/// DispatchToolAsync lack bodies. The defaults give no path resolver, static classification, no
/// command finding, no git branch, the step timeout for every tool, a checkpoint hook that
/// completes at once, and all five side effects allowed for the session. An environment variable
/// set to an empty string counts as absent.
/// </summary>
public interface ICrystalHost
{
    /// <summary>
    /// Required of every host; the interface gives it no default.
    /// </summary>
    string VerifierId { get; }

    /// <summary>
    /// Policy/tool-ontology version bound into the request digest. Changing
    /// policy or the descriptor surface produces a different request, never
    /// a stale ACCEPT/DENY contract reused across surfaces.
    /// </summary>
    string PolicyVersion => "crystal-host/0.1";

    /// <summary>Canonical absolute workspace path.</summary>
    string WorkspaceRoot { get; }

    /// <summary>Resolved from the descriptor-tool-owned registry.</summary>
    CrystalToolDescriptor GetTool(string toolId);

    /// <summary>
    /// Structural workspace-path probe: canonicalizes a model path exactly as
    /// the host's own tool handlers do (root allowed once) and reports
    /// containment. Typed surfaces use this to distinguish a workspace
    /// <c>Unknown</c> result from a missing/non-canonical/outside path — so
    /// substitution failure codes need no host-error-string scraping and the
    /// two layers cannot drift out of sync.
    /// </summary>
    Func<string, string?>? ResolveWorkspacePath => null;

    /// <summary>
    /// The arguments are passed so a host may classify one tool differently per call. Such a host
    /// must also override HasDynamicSideEffect, whose default answers false for every tool.
    /// </summary>
    CrystalSideEffect ResolveEffectiveSideEffect(string toolId, JsonObject materializedArguments);

    /// <summary>
    /// Does THIS host classify <paramref name="toolId"/>'s side effect
    /// dynamically (argument‑sensitive, e.g. the real ark_search firewall
    /// rule)? Hosts answer drift checks from their own dynamic policy so
    /// this stays correct if that rule changes — never from a hard-coded
    /// tool name.
    /// </summary>
    bool HasDynamicSideEffect(string toolId) => false;

    /// <summary>
    /// The default session limit admits Destructive. So a host that overrides neither
    /// SessionAllowedSideEffects nor this method's logic relies on this method alone to refuse, for
    /// example, a Destructive step.
    /// </summary>
    Task<CrystalAuthorizationDecision> AuthorizeStepAsync(
        CrystalStep step,
        JsonObject materializedArguments,
        CrystalSideEffect effectiveSideEffect,
        CancellationToken ct = default);

    /// <summary>
    /// Effects this host session may authorize at all (the registered
    /// limit, e.g. Os HostSafety.SessionAllowedSideEffects surfaced as
    /// vocabulary). The gate fails closed on any effect outside it.
    /// </summary>
    IReadOnlyList<CrystalSideEffect> SessionAllowedSideEffects =>
        [CrystalSideEffect.ReadOnly,
         CrystalSideEffect.WritesLocal,
         CrystalSideEffect.Exec,
         CrystalSideEffect.ExternalSend,
         CrystalSideEffect.Destructive];

    /// <summary>
    /// Host-provided command intelligence (e.g. Bash parse): return a
    /// factual reason when an Exec/Destructive command writes into an
    /// executable scope or is an installer/launcher/service change; null = no
    /// finding. The returned OBSERVATION is descriptive only (the system decides
    /// interactively what to do with information gain); the
    /// engine additionally forces such commands interactive. Default:
    /// no detection.
    /// </summary>
    Task<string?> ValidateCommandSafetyAsync(
        CrystalStep step, JsonObject materializedArguments,
        CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>
    /// CrystalToolExecutionResult defaults WasDispatched and HostCompletionVerified to true and
    /// IsError to false. So returning a bare new() reports a successful, verified dispatch with no
    /// output, and a call that never ran must set WasDispatched to false explicitly.
    /// </summary>
    Task<CrystalToolExecutionResult> DispatchToolAsync(
        CrystalToolInvocationRequest request,
        CancellationToken ct = default);

    /// <summary>True iff a NON-EMPTY environment variable named by the model
    /// exists at substitution time. Presence-style observation only: the host
    /// must report name-presence and never the value itself.</summary>
    bool IsEnvironmentVariablePresent(string name)
        => !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(name));

        /// <summary>Current git branch name at substitution time, or null.</summary>
        Task<string?> GetGitBranchAsync(CancellationToken ct = default)
            => Task.FromResult<string?>(null);

        // Whether the compound-step <see cref="CrystalStep.TimeoutMs"/> bounds
        // THIS tool's execution. Bash owns its internal timeout, so the round
        // wrapper skips the step timeout and a legitimate output-mode bind
        // that legitimately runs past a value inherited from the final step
        // is never cancelled by ownership it does not actually have.
        bool UsesStepTimeout(string toolId) => true;

        /// <summary>
        /// Durable boundary/fail/restore/commit fact hook. MUST await a durable
        /// host intent checkpoint before intent-capable dispatch, persist the
        /// complete recovery transcript only after terminal fact, and attest
        /// consumption only after it. Fail closed if any checkpoint fails.
        /// </summary>
        Task OnAfterIntentCheckpointAsync(
            string stepId, string? invocationId,
            CancellationToken ct = default) => Task.CompletedTask;
}
