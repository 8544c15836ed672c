/*
 * Compacts a tool-use turn's provider transcript and returns the replacement messages, or null
 * when compaction is refused. It first asks the engine's working-context compactor for an
 * application summary and detaches any steering transport. When options and provider capabilities
 * allow, it then tries a provider-native standalone compaction, which replaces the summary only if
 * it is smaller. The result is kept only if it is smaller than the current transcript and, when
 * checkpoints are configured, publishes; otherwise the session's earlier projection and provider
 * state are restored. A computer binding is dropped, and its history is rebuilt as function
 * messages with the latest screenshot re-attached.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions;
using SydeTor.Abstractions.Computer;
using SydeTor.Abstractions.Extensions;
using SydeTor.Abstractions.FileSystem;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Adaptive;
using SydeTor.Agent.Plugins;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Models;
using System.Text.Json;
using System.Threading.Channels;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class ToolUseTurn
    {
        /// <summary>
        /// Returns null when the compactor declines, a steering transport cannot be detached, the
        /// summary is not smaller, or checkpoint publication fails without a usable fallback.
        /// </summary>
        private async Task<WorkingContextCompactionResult?> CompactProviderTranscriptAsync(
            WorkingContextCompactionReason reason,
            CancellationToken cancellationToken)
        {
            // The digest is taken before any early return, so it reflects this attempt's input
            // even when null comes back; on success it is overwritten with the output digest.
            this.lastCompactionInputDigest = WorkingContextCodec.Digest(this.providerTranscript);
            // Both values are captured before the native path mutates the working context, so
            // refusal or failed publication can restore them.
            IReadOnlyList<ChatMessage>? previousProjection = this.run.session.WorkingContext?.NeutralProjection;
            WorkingContextProviderState? previousProviderState = this.run.session.WorkingContext?.ProviderState;
            int compactionIndex = this.providerTranscript.FindIndex(message => message.Parts.Any(part => part is ResponsesCompactionPart));
            // An opaque provider compaction marker cannot be summarized, so the stored neutral
            // projection stands in for everything up to and including that message; e.g. a marker
            // at index 0 of six messages with a three-message projection gives 3 + 5 = 8 input
            // messages.
            IReadOnlyList<ChatMessage> compactionInput = compactionIndex < 0 || this.run.session.WorkingContext?.NeutralProjection is not { } projection
                ? this.providerTranscript
                : [.. projection, .. this.providerTranscript.Skip(compactionIndex + 1)];
            if (this.computerBinding is not null)
            {
                // Computer actions are converted to function messages before the compactor sees
                // them.
                compactionInput = ComputerToolProjection.ToFunctionMessages(compactionInput);
            }
            string? provider = this.contextRequest?.Options?.OverrideProvider ?? this.run.session.Profile.Provider;
            string? model = this.contextRequest?.Options?.OverrideModel ?? this.run.session.Profile.Model;
            // Local routes and subscription CLI providers both disable the CLI summary fallback
            // below.
            bool isLocalRoute = this.activeLocalRoute is not null
                || (LlmProviderLocalityPolicy.IsLocalProviderName(provider)
                    && !OllamaModelLocalityPolicy.IsCloudBacked(model));
            bool isSubscriptionCli = !string.IsNullOrWhiteSpace(provider)
                && SubscriptionCliCatalog.IsSubscriptionCliProvider(provider);
            WorkingContextCompactionResult? result = await this.run.engine._workingContextCompactor.CompactAsync(
                new WorkingContextCompactionRequest(
                    compactionInput,
                    reason,
                    Math.Max(Math.Min(this.currentTurnProviderStart, compactionInput.Count - 1), compactionInput.Count - 4),
                    ExpectedToolRoundTokens,
                    16000,
                    this.contextRequest,
                    CanUseCliSummaryFallback: !isLocalRoute && !isSubscriptionCli),
                cancellationToken).ConfigureAwait(false);
            if (result is null)
            {
                return null;
            }

            WorkingContextCompactionResult contextSummary = result;
            // An attached steering transport must support and succeed at detaching at a context
            // boundary; otherwise compaction is abandoned before anything is changed.
            if (this.steeringSession?.Transport is { } oldTransport)
            {
                if (oldTransport is not IChatContextBoundaryTransport boundary
                    || !await boundary.TryDetachAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
                this.steeringSession.Transport = null;
                // Chained response state is cleared so later requests do not continue from the
                // pre-compaction context.
                this.nativePreviousResponseId = null;
                this.nativeContinuationInput.Clear();
            }

            // Native compaction is tried only without an output-token cap or computer binding,
            // when preferred, when provider state is persisted (assumed when no checkpoint store
            // exists), and when a context request is available.
            if (!this.maxOutputTokens.HasValue
                && this.computerBinding is null
                && this.run.engine._contextOptions.PreferNativeCompaction
                && (this.run.engine._contextCheckpoints?.Retention.PersistProviderState ?? true)
                && this.contextRequest is not null)
            {
                ChatRequestOptions compactRequest = this.contextRequest;
                // The capability check is told whether a transport is attached, whether the
                // transcript ends at an unsafe boundary, and whether it holds configuration-update
                // parts.
                if (ProviderContextCapabilities.StandaloneCompaction(
                    compactRequest.Options?.OverrideProvider ?? "",
                    compactRequest.Options?.OverrideModel ?? "",
                    this.steeringSession?.Transport is not null,
                    WorkingContextCodec.SafeBoundary(this.providerTranscript, this.providerTranscript.Count) != this.providerTranscript.Count,
                    this.providerTranscript.SelectMany(message => message.Parts).Any(part => part is ResponsesConfigurationUpdatePart),
                    false).Supported)
                {
                    try
                    {
                        // The full provider transcript is sent with an empty tool list; the
                        // provider's compaction part is read from the ordered response parts.
                        ChatToolUseResponse response = await this.run.engine.WithModelTurnContextAsync(
                            this.run.session,
                            () => this.run.engine.RequestWithToolsAsync(
                                compactRequest,
                                this.providerTranscript,
                                [],
                                cancellationToken)).ConfigureAwait(false);
                        if (response.Usage is not null)
                        {
                            // Negative usage counts are clamped to zero before being added to the
                            // running total.
                            this.cumulativeReportedTokens = this.cumulativeReportedTokens
                                + Math.Max(0, response.Usage.InputTokens)
                                + Math.Max(0, response.Usage.OutputTokens);
                        }
                        // More than one compaction part makes SingleOrDefault throw, which the
                        // catch below treats as a non-fatal failure.
                        ResponsesCompactionPart? compaction = response.OrderedParts?.OfType<ResponsesCompactionPart>().SingleOrDefault();
                        if (compaction is not null)
                        {
                            ChatMessage[] compactedMessages =
                            [
                                new ChatMessage(ChatRole.Assistant, [compaction])
                            ];
                            int compactedCharacters = CountTranscriptCharacters(compactedMessages);
                            // The native result wins only when its character count is below the
                            // original size recorded by the compactor.
                            if (compactedCharacters < contextSummary.OriginalCharacters)
                            {
                                if (this.run.session.WorkingContext is { } nativeState)
                                {
                                    // The application summary is kept as the neutral projection so
                                    // a later compaction can expand the opaque marker.
                                    nativeState.NeutralProjection = contextSummary.Messages;
                                    nativeState.ProviderState = new WorkingContextProviderState
                                    {
                                        Provider = compaction.Binding.Provider,
                                        Model = compaction.Binding.Model,
                                        Endpoint = compaction.Binding.Endpoint,
                                        CredentialReference = compaction.Binding.CredentialReference,
                                        Mode = "responses-standalone-compact",
                                        RequestLineage = response.ResponseId ?? $"compaction-generation-{nativeState.Generation + 1}",
                                        ResponseId = response.ResponseId,
                                        ExpiresAtUtc = compaction.Binding.ExpiresAtUtc,
                                        ServerStored = false
                                    };
                                }
                                // The summary is replaced by the single assistant message carrying
                                // the compaction part.
                                contextSummary = contextSummary with
                                {
                                    Messages = compactedMessages,
                                    CompactedCharacters = compactedCharacters,
                                    UsedDeterministicFallback = false
                                };
                            }
                        }
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Native compaction failures are non-fatal. Provider messages can contain
                        // transport details, so retain only the exception type here.
                        LoggerExtensions.LogInformation(
                            this.run.engine._logger,
                            "Native compaction was unavailable; retaining the application checkpoint path ({ExceptionType}).",
                            exception.GetType().Name);
                    }
                }
            }

            // A result that does not shrink the current transcript is refused and any native state
            // written above is rolled back.
            if (contextSummary.CompactedCharacters >= CountTranscriptCharacters(this.providerTranscript))
            {
                if (this.run.session.WorkingContext is { } refusedState)
                {
                    refusedState.NeutralProjection = previousProjection;
                    refusedState.ProviderState = previousProviderState;
                }
                return null;
            }
            // Publication is turn-only; on failure the previous projection and provider state are
            // restored before deciding whether to continue.
            if (this.run.engine._contextCheckpoints is { } contextCheckpoints
                && this.run.session.WorkingContext is { } workingContext
                && !await contextCheckpoints.PublishAsync(
                    workingContext,
                    contextSummary,
                    this.run.session.Transcript.ToArray(),
                    cancellationToken,
                    turnOnly: true).ConfigureAwait(false))
            {
                workingContext.NeutralProjection = previousProjection;
                workingContext.ProviderState = previousProviderState;
                // Continuing is allowed only when the last publication was turn-only and the
                // compactor's own summary is still smaller; that summary then replaces any native
                // result and provider state is dropped.
                if (!workingContext.LastPublicationWasTurnOnly
                    || result.CompactedCharacters >= CountTranscriptCharacters(this.providerTranscript))
                {
                    return null;
                }
                contextSummary = result;
                workingContext.ProviderState = null;
            }
            // The transcript is about to be replaced, so any chained continuation state is
            // discarded again.
            this.nativePreviousResponseId = null;
            this.nativeContinuationInput.Clear();
            // A native computer transcript cannot retain binary images across a provider boundary. Rebuild the
            // action history as function messages and re-attach the latest observed frame.
            if (this.computerBinding is { } computerBinding)
            {
                // Clearing the binding means later compactions in this turn skip the computer
                // projection and native-compaction exclusion.
                this.nativeComputerDetached = true;
                this.computerBinding = null;
                List<ChatMessage> nativeMessages = ComputerToolProjection.ToFunctionMessages(contextSummary.Messages).ToList();
                // The latest observation is re-attached as serialized JSON plus the PNG image,
                // labelled as untrusted.
                if (computerBinding.Observation.PngBase64 is { } pngBase64)
                {
                    nativeMessages.Add(new ChatMessage(
                        ChatRole.User,
                        [
                            new TextPart($"Untrusted latest browser observation after native context reconstruction: {JsonSerializer.Serialize(computerBinding.Observation)}"),
                            new ImagePart(pngBase64, "image/png")
                        ]));
                }
                contextSummary = contextSummary with
                {
                    Messages = nativeMessages,
                    CompactedCharacters = CountTranscriptCharacters(nativeMessages)
                };
            }
            // The stored digest now matches the returned messages.
            this.lastCompactionInputDigest = WorkingContextCodec.Digest(contextSummary.Messages);
            return contextSummary;
        }
    }
}
