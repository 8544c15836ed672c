/*
 * Holds the per-run settings and host callbacks a procedure run uses, and builds read-only
 * contexts for it. A context carries the key, inputs, store, tool gate, verifier and formatter.
 * The pending acceptance, candidate and invalidation callbacks are set internally and later
 * settled by the host through AcceptAsync, Reject or InvalidateAsync, which record Decision. The
 * factory picks verified-completion or evidence-preparation mode from the routed tools, returns
 * null when neither fits, and builds a matching tool gate and receipt verifier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;

namespace SydeTor.Agent.Procedures;

public sealed record AgentProcedureKey(
    string ProfileId,
    string AgentId,
    string TaskId);

public sealed class AgentProcedureContext
{
    public required AgentProcedureKey Key { get; init; }
    public required string BindingFingerprint { get; init; }

    public required JsonObject Inputs { get; init; }
    public required IAgentProcedureStore Store { get; init; }
    public AgentProcedureMode Mode { get; init; }
    public IAgentProcedurePlanner? Planner { get; init; }
    public AgentProcedureRecovery Recovery { get; init; }

    /// <summary>When set, a run starts only while the stored history still has this version.</summary>
    public long? ExpectedHistoryVersion { get; init; }
    public AgentRoutineLearningContext? RoutineLearningContext { get; init; }

    public required Func<ToolDescriptor, JsonObject, bool> AllowTool { get; init; }

    public Func<string, string, JsonNode?, bool>? AllowLiteral { get; init; }
    public Func<JsonNode?, JsonNode?, bool>? ValueEquivalence { get; init; }

    /// <summary>
    /// Uses the host's ValueEquivalence when supplied, otherwise a structural JSON comparison, so
    /// two objects with the same members compare equal.
    /// </summary>
    internal bool Equivalent(JsonNode? left, JsonNode? right) =>
        ValueEquivalence?.Invoke(left, right) ?? JsonNode.DeepEquals(left, right);

    public Func<AgentProcedureStep, JsonObject, CancellationToken, Task<bool>>? CheckPreconditionAsync { get; init; }

    /// <summary>Host adapter for a bounded, side-effect-free verification surface.</summary>
    public required Func<AgentProcedureRunEvidence, CancellationToken, Task<AgentProcedureVerification?>> VerifyAsync { get; init; }

    /// <summary>Host adapter that formats the exact final tool evidence.</summary>
    public required Func<AgentProcedureRunEvidence, string> FormatResult { get; init; }

    /// <summary>
    /// These three pending members are internal and settled through AcceptAsync, Reject or
    /// InvalidateAsync.
    /// </summary>
    internal Func<CancellationToken, Task<bool>>? PendingAcceptance { get; set; }
    internal AgentProcedureAcceptanceCandidate? PendingCandidate { get; set; }
    internal Func<string, CancellationToken, Task>? PendingInvalidation { get; set; }
    public AgentProcedureAcceptanceCandidate? ExportPendingCandidate() => PendingCandidate;

    /// <summary>Null until the host accepts (true) or rejects (false) the pending result.</summary>
    public bool? Decision { get; private set; }

    /// <summary>
    /// The pending callback and candidate are cleared before awaiting, so a second call finds
    /// nothing and yields false. With nothing pending, Decision becomes false. If the callback
    /// throws, the pending state is already cleared but Decision keeps its previous value.
    /// </summary>
    public async Task<bool> AcceptAsync(CancellationToken ct = default)
    {
        Func<CancellationToken, Task<bool>>? accept = PendingAcceptance;
        PendingAcceptance = null;
        PendingCandidate = null;
        Decision = accept is not null && await accept(ct).ConfigureAwait(false);
        return Decision.Value;
    }

    /// <summary>
    /// Drops the pending result without running the acceptance callback; PendingInvalidation is
    /// left in place.
    /// </summary>
    public void Reject() { PendingAcceptance = null; PendingCandidate = null; Decision = false; }
    public async Task InvalidateAsync(string reason, CancellationToken ct = default)
    {
        // The reason must be 1 to 80 characters of lowercase ASCII letters, digits, '_' or '-':
        // "stale-binding_2" passes, "Stale" or "stale binding" throws.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 80 || reason.Any(c => !(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-')))
            throw new ArgumentException("Procedure invalidation requires a finite reason code.", nameof(reason));
        // Reject runs first, so Decision is already false even if the invalidation callback later
        // throws.
        Reject();
        Func<string, CancellationToken, Task>? invalidate = PendingInvalidation;
        if (invalidate is not null) await invalidate(reason, ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Builds contexts limited to read-only tools over the injected store.
/// </summary>
public sealed class AgentProcedureContextFactory : IAgentProcedureContextFactory
{
    private readonly IAgentProcedureStore _store;
    public AgentProcedureContextFactory(IAgentProcedureStore store) => _store = store;

    public AgentProcedureContext? CreateReadOnly(AgentProcedureKey key, string bindingFingerprint,
        JsonObject inputs, IReadOnlyList<ToolDescriptor> tools,
        bool terminalResultAuthorized = false, AgentRoutineLearningContext? routineLearningContext = null)
    {
        // Terminal mode needs authorization and exactly one tool, which must be read-only with no
        // side-effect resolver, must have a user formatter and must output execution evidence.
        bool terminal = terminalResultAuthorized && tools.Count == 1 &&
            tools.Any(t => t.SideEffect == ToolSideEffect.ReadOnly && t.ResolveSideEffect is null
                && t.FormatResultForUser is not null && typeof(IToolExecutionEvidence).IsAssignableFrom(t.OutputType));
        // Otherwise at least one tool must support evidence preparation under the same read-only
        // and evidence rules; with none, no context is made.
        if (!terminal && !tools.Any(static t => t.SupportsProcedureEvidencePreparation
            && t.SideEffect == ToolSideEffect.ReadOnly && t.ResolveSideEffect is null
            && typeof(IToolExecutionEvidence).IsAssignableFrom(t.OutputType))) return null;
        // Tools are deduplicated by ordinal ToolId, keeping the first, before fingerprinting. If
        // key, binding or that fingerprint differ from the learning context, creation fails.
        if (routineLearningContext is not null && (routineLearningContext.Key != key
            || routineLearningContext.BindingFingerprint != bindingFingerprint
            || routineLearningContext.ToolFingerprint != AgentProcedureRuntime.FingerprintTools(
                tools.GroupBy(static tool => tool.ToolId, StringComparer.Ordinal).Select(static group => group.First()))))
            throw new InvalidDataException("Routine learning must use the exact procedure key, binding, and routed tool fingerprint.");
        // AllowTool ignores the arguments; in terminal mode it admits any read-only tool without a
        // side-effect resolver, even one lacking a formatter. FormatResult returns the last
        // receipt's formatted text, or an empty string.
        return new AgentProcedureContext
        {
            Key = key,
            BindingFingerprint = bindingFingerprint,
            Inputs = inputs,
            Store = _store,
            Mode = terminal ? AgentProcedureMode.VerifiedCompletion : AgentProcedureMode.EvidencePreparation,
            RoutineLearningContext = routineLearningContext,
            AllowTool = (tool, _) => terminal
                ? tool.SideEffect == ToolSideEffect.ReadOnly && tool.ResolveSideEffect is null
                : tool.SupportsProcedureEvidencePreparation && tool.SideEffect == ToolSideEffect.ReadOnly
                    && tool.ResolveSideEffect is null && typeof(IToolExecutionEvidence).IsAssignableFrom(tool.OutputType),
            VerifyAsync = (evidence, ct) =>
            {
                // Cancellation throws before any receipt is inspected; the rest runs
                // synchronously.
                ct.ThrowIfCancellationRequested();
                var final = evidence.Receipts.LastOrDefault();
                // Verification is null unless a final receipt exists, every receipt is non-error,
                // free of possible side effects and host-verified, and, in terminal mode, the
                // final result text is non-blank. The fingerprint is the SHA-256 of the receipts
                // serialized as UTF-8 JSON, written as 64 uppercase hex characters.
                AgentProcedureVerification? verification = final is null || final.IsError
                    || !final.HostCompletionVerified
                    || terminal && string.IsNullOrWhiteSpace(final.FormattedResult)
                    || !evidence.Receipts.All(static r => !r.IsError
                        && !r.MayHaveSideEffects && r.HostCompletionVerified)
                    ? null
                    : new AgentProcedureVerification(terminal ? "typed-terminal-result-v1" : "typed-read-prefix-v1",
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                            JsonSerializer.Serialize(evidence.Receipts)))), DateTimeOffset.UtcNow)
                          {
                              // Both fingerprints stay null when no routine learning context was
                              // given.
                              PreconditionsFingerprint = routineLearningContext?.PreconditionsFingerprint,
                              SafetyFingerprint = routineLearningContext is null ? null
                                  : AgentRoutineLearningPolicy.SafetyFingerprint(routineLearningContext.Safety)
                          };
                // The finished result is wrapped in a completed task, since no asynchronous work
                // is done.
                return Task.FromResult(verification);
            },
            FormatResult = evidence => evidence.Receipts[^1].FormattedResult ?? ""
        };
    }
}
