namespace SydeTor.Agent;

using SydeTor.Abstractions;
using SydeTor.Agent.Prompt;
using SydeTor.LlmRouting;

/// <summary>
/// Internal demand-control transport for the optional intent classifier.
/// </summary>
/// <remarks>
/// Classifier requests are actual LLM requests and therefore need to participate in the same
/// tier lifecycle as cognition turns. The classifier asks for JSON metadata, but it must not
/// receive cognition's terminal JSON tool-result schema or a cognition post-agent validator:
/// <c>{"may_up":false,...}</c> is metadata, not the terminal answer or a normal/aggregator prompt.
/// This adapter therefore builds its own renderer request and payload-escalation call without
/// the agent-turn validation hook, while ordinary cognition turns keep using <see cref="DemandControlTransport"/>.
/// </remarks>
/// <summary>
/// Transport owned by DemandControlServices for optional intent classification requests.
/// </summary>
internal sealed class DemandControlIntentClassificationTransport
{
    private readonly Func<AgentTurnModelCall, CancellationToken, Task<string>> _modelCallAnswer;
    private readonly TierState _state;
    private readonly Func<AgentTurnLlmPromptDecision?> _tierDecision;
    private readonly Func<AgentTurnModelCall, AgentTurnLlmPromptDecision, TimeSpan?> _promptTokenBudget;

    /// <summary>
    /// Builds the classification transport adapter.
    /// </summary>
    /// <param name="modelCallAnswer">Raw model output callback supplied by DemandControlServices.</param>
    /// <param name="state">Shared tier state used for lifecycle recording and timeout bookkeeping.</param>
    /// <param name="tierDecision">Accessor returning cognition's current strongest tier decision, if any.</param>
    /// <param name="promptTokenBudget">Budget selector reused so classifier prompts do not exceed the local render limit.</param>
    public DemandControlIntentClassificationTransport(
        Func<AgentTurnModelCall, CancellationToken, Task<string>> modelCallAnswer,
        TierState state,
        Func<AgentTurnLlmPromptDecision?> tierDecision,
        Func<AgentTurnModelCall, AgentTurnLlmPromptDecision, TimeSpan?> promptTokenBudget)
    {
        _modelCallAnswer = modelCallAnswer;
        _state = state;
        _tierDecision = tierDecision;
        _promptTokenBudget = promptTokenBudget;
    }

    /// <summary>
    /// Invokes the optional intent classifier without forcing cognition's JSON tool-result gate.
    /// </summary>
    public async Task<string> CallClassifierAsync(
        LlmRequestMessage request,
        Func<LlmRequestMessage, CancellationToken, Task<string>> transport,
        CancellationToken cancellationToken)
    {
        // Rendering runs before either call path. A prompt-window overflow comes out of it as
        // LlmRequestContextTooSmallException and propagates from here.
        var promptMessage = await RenderPromptMessageAsync(request, cancellationToken).ConfigureAwait(true);
        var agentTurnMessages = AgentTurnModelCallBuilder.BuildMessages(promptMessage);
        // With route assignments active, the classifier calls the model directly with no tools, no
        // warm session and no JSON tool-result requirement. This keeps cognition's terminal-answer
        // gate away from classifier metadata.
        var answer = LanguageModelRouteAssignments.IsActive
            ? await _modelCallAnswer(
                    new AgentTurnModelCall(
                        agentTurnMessages,
                        cancellationToken,
                        Tools: Array.Empty<string>(),
                        WarmPersistedSession: false,
                        ToolResultJsonRequired: false),
                    cancellationToken)
                .ConfigureAwait(true)
            : await (promptMessage is null
                    ? transport(request with { Role = AgentLlmRequestRoles.ClassificationCall }, cancellationToken)
                    : EscalatePayloadJsonCallAsync(
                        request with { Role = AgentLlmRequestRoles.ClassificationCall },
                        promptMessage,
                        transport,
                        cancellationToken))
                .ConfigureAwait(true);
        // State is updated only after an answer returns. A throwing call records nothing and
        // leaves these flags unchanged.
        _state.PendingCallsExceeded = false;
        _state.PendingIdleObserved = true;
        _state.Record(new TierLifecyclePhase.CallCompleted(answer));
        return answer;
    }

    private async Task<LlmChatMessage> RenderPromptMessageAsync(LlmRequestMessage request, CancellationToken cancellationToken)
    {
        // Classification framing is assigned to the request before its budget and chat message are
        // read from it.
        DemandControlPromptAssemblyCompiler.AssignClassificationFraming(request);
        var promptDecision = _tierDecision();
        // Budget precedence: the request's own budget, then the tier decision's remaining timeout,
        // then the hard-floor value computed below.
        var promptBudget = _state.RequestedBudget(request) ?? promptDecision?.TimeoutRemaining;
        var promptMessage = AgentTurnModelCallBuilder.BuildChatMessage(request);
        var scaffoldContext = AgentTurnLlmPromptAssembly.BuildScaffoldContext(promptMessage, promptDecision?.Request);
        LlmPromptRenderResult rendered;
        try
        {
            rendered = await _state.LlmHost.RenderPromptAsync(
                    new LlmPromptRenderRequest(
                        promptMessage,
                        promptBudget ?? TimeSpan.FromMilliseconds(DemandControlRequestPolicy.HardFloorTokensFor(request) * LlmPromptRenderTimeoutPolicy.DefaultMillisecondsPerToken),
                        promptDecision?.PromptSystemBlocks ?? Array.Empty<string>(),
                        promptDecision?.PromptSectionBlocks ?? Array.Empty<AgentLlmPromptSectionBlock>(),
                        promptDecision is null ? null : () => _promptTokenBudget(promptDecision.Request, promptDecision),
                        ScaffoldContext: scaffoldContext),
                    cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (AgentTurnLlmCallService.IsPromptWindowOverflow(ex))
        {
            // The overflow is rethrown as a context-too-small exception with the original as inner
            // exception. Other render failures propagate unchanged.
            throw new LlmRequestContextTooSmallException(ex);
        }

        return rendered.Message;
    }

    private async Task<string> EscalatePayloadJsonCallAsync(
        LlmRequestMessage request,
        LlmChatMessage promptMessage,
        Func<LlmRequestMessage, CancellationToken, Task<string>> transport,
        CancellationToken cancellationToken)
    {
        var renderedPayload = promptMessage.Content?.FlattenForTransport() ?? "";
        var fallbackRequest = request with { Payload = renderedPayload };

        // With no tier decision, or a payload not JSON-parseable under it, the flattened payload
        // goes through the caller's transport.
        if (!_tierDecision()?.Request.IsLlmJsonParseable(fallbackRequest) ?? true)
        {
            return await transport(fallbackRequest, cancellationToken).ConfigureAwait(true);
        }

        var joined = string.Join("\n\n", renderedPayload, string.Empty);
        // Otherwise the payload goes straight to the model as one user message, without the tool
        // and session options used above.
        var answer = await _modelCallAnswer(
                new AgentTurnModelCall(
                    new LlmChatMessage[]
                    {
                        new()
                        {
                            Role = "user",
                            Content = new PromptContent(joined),
                        },
                    },
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);
        return answer;
    }
}
