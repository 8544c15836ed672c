namespace SydeTor.Agent;

using SydeTor.Abstractions;
using SydeTor.Agent.Cognition;
using SydeTor.LlmRouting;

/// <summary>
/// Owns completed-run scoring submitted through the termination pipeline.
/// </summary>
/// <remarks>
/// The tiering controller enters the normal supervised local/tier path, runs the task under evaluation
/// (the UtoolUseFramework root supports repo/file/git/shell probes),
/// then calls this service only after the caller crosses the termination boundary.
/// The resulting posture is an a normal model's quality/cost prediction, not a failure state.
/// </remarks>
internal sealed class PostTerminalClassificationService
{
    private readonly IntentClassifier? _classifier;
    private readonly LlmIntentClassifier? _normalClassifier;
    private readonly Func<UtoolTerminalCallSummary, LlmChatMessage> _terminalPayloadSink;
    private readonly TierLifecycle _lifecycle;

    /// <summary>
    /// Builds a post-terminal service from the already-wired ordinary and optional normal classifier.
    /// </summary>
    public PostTerminalClassificationService(
        IntentClassifier? classifier,
        LlmIntentClassifier? normalClassifier,
        Func<UtoolTerminalCallSummary, LlmChatMessage> terminalPayloadSink,
        TierLifecycle lifecycle)
    {
        _classifier = classifier;
        _normalClassifier = normalClassifier;
        _terminalPayloadSink = terminalPayloadSink;
        _lifecycle = lifecycle;
    }

    /// <summary>
    /// Serialises the terminal model-call summary into the post-terminal classifier's renderer context.
    /// </summary>
    public LlmChatMessage PostTerminalPayloadSink(UtoolTerminalCallSummary terminal)
        => _terminalPayloadSink(terminal);

    /// <summary>
    /// Runs the post-completion classifier on a submitted effective host <see cref="UserTurn"/> termination.
    /// Ordinary serialised result JSON is accepted when the effective host UserRootRequest turn validator
    /// has already accepted it as a legitimate completed-task result.
    /// </summary>
    /// <param name="terminal">The real model-call summary that produced the terminal result.</param>
    /// <param name="cancellationToken">Owner/background cancellation token for the classifier call.</param>
    public async Task<PostTerminalClassificationResult> ClassifyAfterTerminalAsync(UtoolTerminalCallSummary terminal, CancellationToken cancellationToken)
    {
        // The LlmIntentClassifier takes priority; the delegate classifier is used only when none
        // was supplied.
        if (_normalClassifier is not null)
        {
            return await ClassifyWithNormalClassifierAsync(terminal, cancellationToken).ConfigureAwait(true);
        }

        if (_classifier is null)
        {
            // With no classifier at all, the result is MayUp=false with a reason, and no exception
            // is thrown.
            return new PostTerminalClassificationResult(
                terminal,
                new IntentClassification(false, "post-terminal classifier is not available"));
        }

        try
        {
            var prompt = PostTerminalPromptRenderer.Render(
                PostTerminalPromptInstructions.IntentClassification,
                terminal.RequestPayloadJson);

            var raw = await _classifier(
                    new LlmRequestMessage(
                        prompt,
                        cancellationToken,
                        Role: AgentLlmRequestRoles.ClassificationCall))
                .ConfigureAwait(true);

            // The delegate returns raw text, so parsing goes through the static parser, where a
            // missing or unreadable object means MayUp=false.
            var classification = LlmIntentClassifier.ParseRawClassification(raw, cancellationToken);
            // When the stronger tier was reached only indirectly and is not active, a Frontier
            // verdict keeps its label but loses MayUp. For Indirect=true and Active=false this
            // gives MayUp=false with TurnClassification=Frontier.
            var indirectOnly = _lifecycle.StrongerTierIndirect && !_lifecycle.StrongerTierActive;
            if (indirectOnly && classification.TurnClassification == FrontierTurnClassification.Frontier)
            {
                classification = classification with { MayUp = false };
            }

            return new PostTerminalClassificationResult(terminal, classification);
        }
        catch (Exception ex)
        {
            // This catch also absorbs OperationCanceledException, so a cancelled call ends as
            // MayUp=false with the exception type and message in Reason.
            return new PostTerminalClassificationResult(
                terminal,
                new IntentClassification(
                    false,
                    $"post-terminal classifier failed: {ex.GetType().Name}: {ex.Message}"));
        }
    }

    private async Task<PostTerminalClassificationResult> ClassifyWithNormalClassifierAsync(
        UtoolTerminalCallSummary terminal,
        CancellationToken cancellationToken)
    {
        // Non-null here because the only caller checks _normalClassifier first.
        var classifier = _normalClassifier!;
        try
        {
            var classification = await classifier.ClassifyAfterTerminalAsync(terminal, cancellationToken).ConfigureAwait(true);
            // Same indirect-tier rule as the delegate path: a Frontier label survives, but MayUp
            // is cleared.
            var indirectOnly = _lifecycle.StrongerTierIndirect && !_lifecycle.StrongerTierActive;
            if (indirectOnly && classification.TurnClassification == FrontierTurnClassification.Frontier)
            {
                classification = classification with { MayUp = false };
            }

            return new PostTerminalClassificationResult(terminal, classification);
        }
        catch (Exception ex)
        {
            return new PostTerminalClassificationResult(
                terminal,
                new IntentClassification(
                    false,
                    $"normal classifier failed: {ex.GetType().Name}: {ex.Message}"));
        }
    }
}

/// <summary>
/// Post-terminal classification result carrying the completed model-call payload it scored.
/// </summary>
internal sealed record PostTerminalClassificationResult(
    UtoolTerminalCallSummary Terminal,
    IntentClassification Classification);
