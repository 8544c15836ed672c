/*
 * The state one turn of the tool-use engine carries across its iterations. TurnRun holds what the
 * turn was started with; TurnState holds the turn's working state under the names the turn
 * helpers use (ToolUseAgentEngine.TurnToolsAndRouting, .TranscriptCompaction, .AdaptiveTransition,
 * .BudgetAndDispatch and .Execution): the provider-facing transcript,
 * the active and discoverable tools, the pinned route, the adaptive-reasoning state and queues,
 * and the dispatch plans captured per call. The constructor sets these up from the session the way
 * TryRunLlmOutcomeAsync (ToolUseAgentEngine.3.2.cs) does, for the parts AgentSession holds; the
 * manual route admission, transcript appending and continuation checkpoint are its helpers too.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine
{
    /// <summary>
    /// Tokens one tool round's results are expected to take: the reserve
    /// <see cref="WorkingContextCompactionOptions.ToolResultReserveTokens"/> keeps for them.
    /// </summary>
    private const int ExpectedToolRoundTokens = 8_192;

    /// <summary>What one turn was started with.</summary>
    private sealed class TurnRun(ToolUseAgentEngine engine, AgentSession session, ChatMessage userMessage, CancellationToken ct)
    {
        public readonly ToolUseAgentEngine engine = engine;
        public readonly AgentSession session = session;
        public readonly ChatMessage userMessage = userMessage;

        /// <summary>The turn's token, bounded by the profile's hard timeout.</summary>
        public readonly CancellationToken ct = ct;
    }

    private sealed partial class TurnState
    {
        public readonly TurnRun run;
        public readonly string routingUserRequest;
        public readonly string authoritativeUserRequest;
        public readonly LocalInferenceRoute? activeLocalRoute;

        /// <summary>The route switch the user asked for, admitted before the turn's first request.</summary>
        public readonly RouteSwitchReceipt? manualTarget;
        public AgentProcedureRuntime? procedure;

        /// <summary>Index of the turn's user message in the session transcript.</summary>
        public readonly int currentTurnSessionStart;

        /// <summary>Index of the turn's user message in the provider transcript; moves when compaction rewrites it.</summary>
        public int currentTurnProviderStart;
        public List<ChatMessage> providerTranscript;
        public string? nativePreviousResponseId;
        public readonly List<ChatMessage> nativeContinuationInput = [];
        public string? lastCompactionInputDigest;
        public ComputerToolBinding? computerBinding;

        /// <summary>The request most recently sent; compaction sizes and summarizes against it.</summary>
        public ChatToolUseRequest? contextRequest;
        public ChatSteeringSession? steeringSession;
        public readonly int? maxOutputTokens;
        public long cumulativeReportedTokens;
        public bool nativeComputerDetached;
        public bool toolsWithheld;
        public string? requiredFirstToolId;
        public readonly Dictionary<string, ToolDescriptor> discoverableToolsById;
        public readonly Dictionary<string, ToolDescriptor> toolsById;
        public readonly List<ChatToolDefinition> toolDefs;
        public readonly ConcurrentDictionary<string, ToolDispatchPlan> dispatchPlans = new(StringComparer.Ordinal);
        public readonly ConcurrentDictionary<string, ToolDescriptor> dispatchDescriptors = new(StringComparer.Ordinal);
        public string? pinnedProvider;
        public string? pinnedModel;
        public LlmOverrideProvenance pinnedProvenance;
        public readonly LlmOverrideProvenance initialRouteProvenance;

        /// <summary>True when the user pinned the route the turn starts on.</summary>
        public readonly bool explicitRoutePin;
        public readonly bool allowAnyProviderFallback;
        public AdaptiveAgentContext? adaptive;
        public AdaptiveRouteState? adaptiveRoute;

        /// <summary>How the last adaptive transition reached the provider context.</summary>
        public string? adaptiveBoundary;
        public readonly Queue<AdaptiveReasoningObservation> adaptiveQueue = new();
        public readonly WorkingContextState? adaptiveWorking;
        public readonly ConcurrentQueue<AdaptiveUsageReference> physicalUsage = new();
        public readonly int adaptiveTranscriptMessageLimit;
        public bool hasRequiredEvidenceForSynthesis;
        public string? requiredEvidenceResultForSynthesis;
        public (string Provider, string Model, int? Window, int? MaximumInputBytes, DateTime ObservedAtUtc)? contextWindowReading;
        public readonly bool hasHardTimeout;
        public readonly DateTime turnStartedAt = DateTime.UtcNow;

        public TurnState(TurnRun run, int currentTurnSessionStart)
        {
            this.run = run;
            var session = run.session;
            var profile = session.Profile;
            this.currentTurnSessionStart = currentTurnSessionStart;
            routingUserRequest = authoritativeUserRequest = string.Concat(run.userMessage.Parts.OfType<TextPart>().Select(part => part.Text));
            activeLocalRoute = session.LocalInferenceRoute;
            manualTarget = session.RouteSwitch?.InitialTarget;
            providerTranscript = session.Transcript.ToList();
            currentTurnProviderStart = currentTurnSessionStart;
            maxOutputTokens = profile.MaxOutputTokens;
            hasHardTimeout = profile.HardTimeout > TimeSpan.Zero && profile.HardTimeout != Timeout.InfiniteTimeSpan;
            requiredFirstToolId = session.RequireFirstToolCall ? session.RequiredFirstToolId : null;

            // Offered tools are active from the start; discoverable ones can be activated later.
            // Ids match case-insensitively and the first descriptor of an id wins.
            discoverableToolsById = new(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in session.Tools.Concat(session.DiscoverableTools))
                discoverableToolsById.TryAdd(tool.ToolId, tool);
            toolsById = new(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in session.Tools)
                if (CanActivateTool(tool))
                    toolsById.TryAdd(tool.ToolId, tool);
            toolDefs = toolsById.Values.Select(ToChatToolDefinition).ToList();

            pinnedProvider = profile.Provider;
            pinnedModel = profile.Model;
            pinnedProvenance = initialRouteProvenance = profile.RouteProvenance;
            explicitRoutePin = pinnedProvider is not null && pinnedModel is not null && profile.RouteProvenance == LlmOverrideProvenance.User;

            // Adaptive reasoning runs only with a coordinator and an adaptive context on the session.
            adaptive = run.engine._adaptiveCoordinator is not null ? session.AdaptiveReasoning : null;
            adaptiveWorking = session.WorkingContext;
            adaptiveRoute = adaptive?.State?.CurrentRoute ?? (pinnedProvider is not null && pinnedModel is not null
                ? new AdaptiveRouteState(pinnedProvider, pinnedModel)
                : null);
            if (adaptive is not null)
            {
                adaptive.EffectiveEffort = adaptiveRoute?.Effort;
                adaptive.OriginalRequestEffort = providerTranscript.SelectMany(message => message.Parts).Any(part => part is ResponsesConfigurationUpdatePart)
                    ? adaptiveRoute?.OriginalRequestEffort ?? adaptiveRoute?.Effort
                    : adaptiveRoute?.Effort;
            }
            adaptiveTranscriptMessageLimit = profile.MaxTranscriptMessages;
        }

        /// <summary>Messages the turn has added to the session transcript, its user message included.</summary>
        internal int CurrentTurnMessageCount() => run.session.Transcript.Count - currentTurnSessionStart;

        /// <summary>
        /// With both a working context and checkpoints the provider transcript is sent whole (0);
        /// otherwise the limit is clamped so it never cuts into the current turn.
        /// </summary>
        internal int TranscriptWindowFor(int limit) =>
            run.session.WorkingContext is null || run.engine._contextCheckpoints is null
                ? ClampWindowToCurrentTurn(limit, CurrentTurnMessageCount())
                : 0;

        /// <summary>
        /// Admits the user's manual route switch. It passes silently only with no hold, no wait for
        /// a lane boundary and a proof that matches the active local route; otherwise the switch is
        /// held, reported with its held receipt when the Applying-to-Held change is made here.
        /// </summary>
        internal async Task<AgentChatEvent?> AdmitManualRouteAsync(CancellationToken token)
        {
            if (manualTarget is not { } target || run.session.RouteSwitch is not { } manual)
                return null;
            token.ThrowIfCancellationRequested();
            var admission = await manual.AdmitAsync(target, token).ConfigureAwait(false);
            if (admission.Hold is null && !admission.WaitForLaneBoundary && admission.Proof == activeLocalRoute)
                return null;
            var reason = admission.Hold ?? "The selected route's destination changed before dispatch.";
            if (await manual.Control.ChangeAsync(target.RequestId, RouteSwitchStatus.Applying, RouteSwitchStatus.Held, reason).ConfigureAwait(false))
                return new RouteSwitchBoundaryEvent(target with { Status = RouteSwitchStatus.Held, Reason = reason });
            return new RouteContinuationHeldEvent(reason);
        }

        /// <summary>
        /// Keeps the session transcript, the provider transcript and the native continuation input
        /// in step; continuation input grows only while a previous response is chained.
        /// </summary>
        internal void AppendTurnMessage(ChatMessage message)
        {
            run.session.Transcript.Add(message);
            providerTranscript.Add(message);
            if (nativePreviousResponseId is not null)
                nativeContinuationInput.Add(message);
        }

        /// <summary>
        /// Publishes the provider transcript as the turn's continuation checkpoint. With incomplete
        /// source proof only the durable boundary is persisted.
        /// </summary>
        internal async Task<WorkingContextContinuationEvent?> PublishContinuationCheckpointAsync(string mode)
        {
            if (run.engine._contextCheckpoints is null || run.session.WorkingContext is not { } state)
                return null;
            if (!state.SourceProofComplete)
            {
                if (state.PersistDurableBoundaryAsync is { } persistBoundary)
                    await persistBoundary(run.ct).ConfigureAwait(false);
                return new WorkingContextContinuationEvent(state.Generation, "checkpoint-not-published", "Restart source proof is incomplete.");
            }
            // Authority is refreshed first so the checkpoint carries the current value.
            if (state.RefreshAuthorityAsync is not null)
                state.Authority = await state.RefreshAuthorityAsync(run.ct).ConfigureAwait(false);
            var snapshot = SemanticWorkingContextCompactor.BuildDeterministicSnapshot(providerTranscript, null);
            var characters = CountTranscriptCharacters(providerTranscript);
            var published = await run.engine._contextCheckpoints.PublishAsync(
                state,
                new WorkingContextCompactionResult(providerTranscript.ToArray(), snapshot, characters, characters, 0, true),
                run.session.Transcript.ToArray(),
                run.ct).ConfigureAwait(false);
            return new WorkingContextContinuationEvent(
                state.Generation,
                published ? mode : "checkpoint-not-published",
                published ? "" : "State changed or source proof requires reconstruction.");
        }

        /// <summary>
        /// Compacts the provider transcript and adopts the result, reporting the start and the outcome.
        /// The turn's user message is found again in the compacted transcript.
        /// </summary>
        internal async IAsyncEnumerable<AgentChatEvent> CompactWithEventsAsync(
            WorkingContextCompactionReason reason,
            ContextWindowBudget? budget,
            [EnumeratorCancellation] CancellationToken token)
        {
            var original = CountTranscriptCharacters(providerTranscript);
            yield return new WorkingContextCompactionStartedEvent(reason, original);
            var compacted = await TryCompactProviderTranscriptAsync(reason, null, token, budget).ConfigureAwait(false);
            if (compacted is not null)
            {
                providerTranscript = compacted.Messages.ToList();
                currentTurnProviderStart = Math.Max(0, FindCurrentUserMessageIndex(providerTranscript));
            }
            yield return new WorkingContextCompactionCompletedEvent(
                reason,
                compacted?.OriginalCharacters ?? original,
                compacted?.CompactedCharacters ?? original,
                compacted?.CompactedMessageCount ?? 0,
                compacted?.UsedDeterministicFallback ?? false,
                compacted is not null);
        }
    }

    /// <summary>
    /// The transcript an evidence-bound answer is written from: the request messages, then the
    /// required evidence and the user's request restated, so the answer rests on that evidence.
    /// </summary>
    private static IReadOnlyList<ChatMessage> BuildRequiredEvidenceSynthesisMessages(
        ChatMessage userMessage,
        string evidence,
        IReadOnlyList<ChatMessage> messages)
    {
        var request = string.Concat(userMessage.Parts.OfType<TextPart>().Select(part => part.Text));
        return
        [
            .. messages,
            ChatMessage.Text(ChatRole.User,
                "Answer the request below from this evidence only; say what it does not cover.\n\nEvidence:\n" +
                evidence + "\n\nRequest:\n" + request),
        ];
    }

    /// <summary>True when any message carries an image, so the route must accept vision input.</summary>
    private static bool TranscriptContainsImage(IEnumerable<ChatMessage> transcript) =>
        transcript.Any(message => message.Parts.Any(part => part is ImagePart));
}
