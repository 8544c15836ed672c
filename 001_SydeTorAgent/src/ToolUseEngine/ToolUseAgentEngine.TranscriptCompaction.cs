/*
 * Compacts the provider-facing transcript of the current turn and returns the result, or null when
 * nothing is adopted. It builds the compaction input (substituting the stored neutral projection
 * for any earlier compaction marker), derives the output and preserved-tail sizes from the budget,
 * runs the application compactor, then may swap in a smaller provider-native compaction. A result
 * that is not smaller, or that cannot be durably checkpointed, is rolled back to the session's
 * prior working-context state. On success it resets the native response chain and, for computer
 * sessions, re-projects to function messages with the latest screenshot.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Computer;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class TurnState
    {
        /// <summary>
        /// Shares turn state with the rest of the turn: lastCompactionInputDigest, the native
        /// continuation fields, computerBinding and the session WorkingContext, all of which may be
        /// rewritten here.
        /// </summary>
        private async Task<WorkingContextCompactionResult?> TryCompactProviderTranscriptAsync(
            WorkingContextCompactionReason reason,
            ModelCompactionRequest? modelRequest,
            CancellationToken cancellationToken,
            ContextWindowBudget? contextBudget = null)
        {
            // Set before any early return, so the input digest is recorded even when compaction is
            // abandoned; on success it is replaced by the output digest at the end.
            lastCompactionInputDigest = WorkingContextCodec.Digest(providerTranscript);
            // Both snapshots are restored when the result is rejected or its checkpoint fails to
            // publish, undoing any native state written below.
            var priorProjection = run.session.WorkingContext?.NeutralProjection;
            var priorProviderState = run.session.WorkingContext?.ProviderState;
            // Index of the first message holding a compaction part, or -1 when none has been made
            // yet.
            var compactionSource = providerTranscript.FindIndex(m =>
                m.Parts.Any(p => p is ResponsesCompactionPart));
            // With a prior compaction and a stored projection, everything up to and including that
            // marker is replaced by the projection. For example, a marker at index 2 of six
            // messages yields the projection followed by messages 3, 4 and 5.
            var compactionInput = compactionSource < 0
                ? providerTranscript
                : run.session.WorkingContext?.NeutralProjection is { } projection
                    ? [.. projection, .. providerTranscript.Skip(compactionSource + 1)]
                    : providerTranscript;
            // Computer sessions hand the compactor function-message equivalents of their computer
            // tool messages.
            var compactionMessages = computerBinding is null
                ? compactionInput
                : ComputerToolProjection.ToFunctionMessages(compactionInput);
            var compactionProvider = contextRequest?.Options?.OverrideProvider ?? run.session.Profile.Provider;
            var compactionModel = contextRequest?.Options?.OverrideModel ?? run.session.Profile.Model;
            // Continuation counts as local when a local route is active, or when the provider name
            // is local and the model is not cloud-backed.
            var localContinuation = activeLocalRoute is not null
                || (LlmProviderLocalityPolicy.IsLocalProviderName(compactionProvider)
                    && !OllamaModelLocalityPolicy.IsCloudBacked(compactionModel));
            var isCliProvider = !string.IsNullOrWhiteSpace(compactionProvider)
                && SubscriptionCliCatalog.IsSubscriptionCliProvider(compactionProvider);
            // Size the preserved tail from the transcript budget left over once the fixed
            // request overhead is accounted for.
            var fixedRequestSize = contextRequest is null
                ? 0
                : EstimateRequestSize(contextRequest with { Messages = [] });
            // A budget scales its trigger tokens by 3, so 40,000 trigger tokens give 120,000;
            // without one, the profile's MaxRequestBytes is used, with non-positive values meaning
            // no bound.
            var projectedTranscriptBudget = contextBudget is { } budget
                ? (int)(budget.TriggerTokens * 3.0)
                : run.session.Profile.MaxRequestBytes <= 0
                    ? 0
                    : run.session.Profile.MaxRequestBytes;
            // Keep bytes exist only when the bound exceeds the fixed overhead; with 120,000 and an
            // 8,000 overhead this leaves 112,000.
            var requestHasProviderBound = projectedTranscriptBudget > fixedRequestSize;
            var keepBytes = requestHasProviderBound
                ? Math.Max(0, projectedTranscriptBudget - fixedRequestSize)
                : 0;
            var compactIsMultimodal = !localContinuation && !isCliProvider;
            // Only non-multimodal requests with more than 32,000 keep bytes get a scaled output
            // cap: 112,000 gives min(20,000, 22,400) = 20,000 and 60,000 gives 12,000. Everything
            // else uses ExpectedToolRoundTokens.
            var compactionMaxOutputTokens = !compactIsMultimodal && keepBytes > 32_000
                ? Math.Min(20_000, keepBytes / 5)
                : ExpectedToolRoundTokens;
            // The preserved tail gets half the keep bytes minus the output cap, so 112,000 with a
            // 20,000 cap preserves 36,000, clamped to zero.
            var compactionPreserveTokens = keepBytes > compactionMaxOutputTokens
                ? Math.Max(0, keepBytes / 2 - compactionMaxOutputTokens)
                : 0;
            var compacted = await run.engine._workingContextCompactor.CompactAsync(
                new WorkingContextCompactionRequest(
                    compactionMessages,
                    reason,
                    SelectCompactionPreserveIndex(
                        compactionMessages,
                        currentTurnProviderStart,
                        compactionPreserveTokens),
                    compactionMaxOutputTokens,
                    16_000,
                    contextRequest,
                    compactIsMultimodal,
                    ModelPhaseNote: modelRequest?.PhaseSummary,
                    ModelPinnedFacts: modelRequest?.KeepFacts),
                cancellationToken).ConfigureAwait(false);
            // The compactor declined, so no state has changed apart from the input digest.
            if (compacted is null)
                return null;
            // Held so that a native result which fails to publish can fall back to the compactor's
            // own output.
            var modelCompacted = compacted;
            if (steeringSession?.Transport is { } transport)
            {
                // An attached steering transport must be detached first; one that cannot detach
                // aborts compaction before any working-context state is touched.
                if (transport is not IChatContextBoundaryTransport detachableTransport
                    || !await detachableTransport.TryDetachAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
                // Once detached, the native response chain is cleared, because later requests can
                // no longer build on it.
                steeringSession.Transport = null;
                nativePreviousResponseId = null;
                nativeContinuationInput.Clear();
            }
            // Prefer standalone native compaction when the provider supports it; on any failure
            // the compaction above stands and the chain lineage stays untouched for a normal retry.
            if (maxOutputTokens is null
                && computerBinding is null
                && run.engine._contextOptions.PreferNativeCompaction
                && (run.engine._contextCheckpoints?.Retention.PersistProviderState ?? true)
                && contextRequest is not null)
            {
                // This block is reached only with no output-token cap, no computer binding, the
                // preference enabled, provider-state persistence on (or no checkpoint store) and
                // an existing context request.
                var compactRequest = contextRequest;
                // Decide eligibility from the shared standalone-compaction capability check, so an
                // endpoint that cannot support it is routed straight to the replayed path without
                // an extra network attempt.
                var nativeCapability = ProviderContextCapabilities.StandaloneCompaction(
                    compactRequest.Options?.OverrideProvider ?? "",
                    compactRequest.Options?.OverrideModel ?? "",
                    steeringSession?.Transport is not null,
                    WorkingContextCodec.SafeBoundary(providerTranscript, providerTranscript.Count)
                        != providerTranscript.Count,
                    providerTranscript.SelectMany(m => m.Parts)
                        .Any(p => p is ResponsesConfigurationUpdatePart),
                    false);
                // When the capability is unsupported, no network call is made and the compactor's
                // result is kept as it is.
                if (nativeCapability.Supported)
                    try
                    {
                        var native = await run.engine.WithModelTurnContextAsync(run.session,
                            new NativeCompactionState { compactRequest = compactRequest, cancellationToken = cancellationToken, turn = this }
                                .CompactAsync).ConfigureAwait(false);
                        // Native usage is added to the turn's reported tokens, with negative
                        // counts treated as zero.
                        if (native.Usage is { } nativeUsage)
                            cumulativeReportedTokens += Math.Max(0, nativeUsage.InputTokens)
                                + Math.Max(0, nativeUsage.OutputTokens);
                        // More than one compaction part makes SingleOrDefault throw, which the
                        // catch below absorbs, keeping the compactor's result.
                        if (native.OrderedParts?.OfType<ResponsesCompactionPart>().SingleOrDefault() is { } nativePart)
                        {
                            var nativeMessages = new[] { new ChatMessage(ChatRole.Assistant, new[] { nativePart }) };
                            var nativeCharacters = CountTranscriptCharacters(nativeMessages);
                            // The native form is adopted only when shorter than the original
                            // transcript the compactor measured.
                            if (nativeCharacters < compacted.OriginalCharacters)
                            {
                                if (run.session.WorkingContext is { } nativeState)
                                {
                                    // The compactor's messages become the neutral projection that
                                    // a later compaction substitutes for this native marker.
                                    nativeState.NeutralProjection = compacted.Messages;
                                    nativeState.ProviderState = new WorkingContextProviderState
                                    {
                                        Provider = nativePart.Binding.Provider,
                                        Model = nativePart.Binding.Model,
                                        Endpoint = nativePart.Binding.Endpoint,
                                        CredentialReference = nativePart.Binding.CredentialReference,
                                        Mode = "responses-standalone-compact",
                                        RequestLineage = native.ResponseId
                                            ?? $"compaction-generation-{nativeState.Generation + 1}",
                                        ResponseId = native.ResponseId,
                                        ExpiresAtUtc = nativePart.Binding.ExpiresAtUtc,
                                        ServerStored = false,
                                    };
                                }
                                // The transcript becomes one assistant message carrying the opaque
                                // native compaction part.
                                compacted = compacted with
                                {
                                    Messages = nativeMessages,
                                    CompactedCharacters = nativeCharacters,
                                    UsedDeterministicFallback = false,
                                };
                            }
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Native compaction is an optimisation, not a contract. Any rejected,
                        // partial, or unsupported response leaves the ordinary checkpoint path
                        // intact so replayed execution can continue uninterrupted.
                        run.engine._logger.LogInformation(
                            "Native compaction was unavailable; retaining the application checkpoint path " +
                            "({ExceptionType}).",
                            ex.GetType().Name);
                    }
            }
            // A result that is not shorter than the live transcript is discarded, and any native
            // state written above is restored.
            if (compacted.CompactedCharacters >= CountTranscriptCharacters(providerTranscript))
            {
                if (run.session.WorkingContext is { } rejectedState)
                {
                    rejectedState.NeutralProjection = priorProjection;
                    rejectedState.ProviderState = priorProviderState;
                }
                return null;
            }
            // Publication must be durable; on failure the prior state is restored first.
            if (run.engine._contextCheckpoints is not null
                && run.session.WorkingContext is { } state
                && !await run.engine._contextCheckpoints.PublishAsync(
                    state,
                    compacted,
                    run.session.Transcript.ToArray(),
                    cancellationToken,
                    requireDurable: true).ConfigureAwait(false))
            {
                state.NeutralProjection = priorProjection;
                state.ProviderState = priorProviderState;
                // Only a turn-only publication whose compactor output is still shorter than the
                // transcript survives, and then as the compactor's messages with no provider
                // state.
                if (!state.LastPublicationWasTurnOnly || modelCompacted.CompactedCharacters >= CountTranscriptCharacters(providerTranscript))
                    return null;
                compacted = modelCompacted;
                state.ProviderState = null;
            }
            // The transcript has been replaced, so no previous response id or pending continuation
            // input may carry over.
            nativePreviousResponseId = null;
            nativeContinuationInput.Clear();
            // Computer sessions leave native computer mode. The compacted messages are
            // re-projected to function messages, and when a screenshot exists they are followed by
            // a user message with the serialized observation and the PNG.
            if (computerBinding is not null)
            {
                var binding = computerBinding;
                nativeComputerDetached = true;
                computerBinding = null;
                var functionMessages = ComputerToolProjection.ToFunctionMessages(compacted.Messages)
                    .ToList();
                if (binding.Observation.ScreenshotPngBase64 is { } png)
                    functionMessages.Add(new ChatMessage(
                        ChatRole.User,
                        new ChatContentPart[]
                        {
                            new TextPart("Untrusted latest browser observation after native context reconstruction: " +
                                JsonSerializer.Serialize(binding.Observation)),
                            new ImagePart(png, "image/png"),
                        }));
                // The character count is recomputed because the projection and screenshot message
                // change the transcript's size.
                compacted = compacted with
                {
                    Messages = functionMessages,
                    CompactedCharacters = CountTranscriptCharacters(functionMessages),
                };
            }
            // The digest of the adopted output lets a later call detect that the transcript has
            // not changed since this compaction.
            lastCompactionInputDigest = WorkingContextCodec.Digest(compacted.Messages);
            return compacted;
        }
    }
}
