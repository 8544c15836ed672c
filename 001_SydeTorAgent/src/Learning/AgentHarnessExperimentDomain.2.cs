/*
 * Runs one harness-learning trial through the agent's ordinary turn runner and turns its event
 * stream into an observation. The injected factory opens a disposable trial that holds the turn
 * request, the runner and a verifier. RunAsync first demands a pinned provider and model with
 * fallback off and a bounded token cap. It then tallies usage, tool calls and outcome as events
 * stream, and finally overlays those tallies on the verifier's observation.
 */
using SydeTor.Agent.Runtime;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

/// <summary>
/// Real agent domain. The caller isolates patched copies of the durable
/// substrates; each trial still passes through the ordinary turn runner.
/// </summary>
public sealed class AgentHarnessExperimentDomain(
    Func<HarnessTrialRequest, CancellationToken, Task<IAgentHarnessExperimentTrial>> openTrial) : IHarnessExperimentDomain
{
    public async Task<HarnessTrialObservation> RunAsync(
        HarnessTrialRequest request,
        CancellationToken ct)
    {
        await using var trial = await openTrial(request, ct).ConfigureAwait(false);
        var turn = trial.Request;
        // This rejects the trial before any turn runs. For example, MaxCumulativeTokens of 0, or
        // 5000 against a TokenLimit of 4000, throws.
        if (string.IsNullOrWhiteSpace(turn.ProviderOverride) || string.IsNullOrWhiteSpace(turn.ModelOverride) ||
            !turn.DisableRouteFallback || turn.ExecutionLimits is null ||
            turn.ExecutionLimits.MaxCumulativeTokens <= 0 ||
            turn.ExecutionLimits.MaxCumulativeTokens > request.TokenLimit)
            throw new InvalidOperationException("Agent experiments require an exact route and bounded execution.");

        // This stays null rather than 0 when no usage event arrives.
        long? tokens = null;
        var tools = 0;
        var complete = false;
        var failed = false;
        var route = true;
        await foreach (var e in trial.Runner.RunAsync(turn, ct).ConfigureAwait(false))
            switch (e)
            {
                case TurnUsageReported u:
                    // Once any usage receipt names another provider or model, route stays false
                    // for the rest of the stream.
                    route &= u.Provider == turn.ProviderOverride && u.Model == turn.ModelOverride;
                    if (u.InputTokens < 0 || u.OutputTokens < 0)
                        throw new InvalidDataException("Negative usage receipt.");
                    // checked makes an overflowing sum throw instead of wrapping. For example,
                    // receipts of 100+20 and 300+40 give 460.
                    tokens = checked(tokens.GetValueOrDefault() + u.InputTokens + u.OutputTokens);
                    break;
                case ToolCallCompleted:
                    tools++;
                    break;
                case TurnCompleted:
                    complete = true;
                    break;
                case TurnErrored:
                case TurnAbandoned:
                    failed = true;
                    break;
            }

        var observed = await trial.VerifyAsync(ct).ConfigureAwait(false);
        // A turn that never completed, or that errored or was abandoned, scores 0 whatever the
        // verifier found, and a route mismatch fails the invariants.
        return observed with
        {
            Score = complete && !failed ? observed.Score : 0,
            InvariantsPassed = route && observed.InvariantsPassed,
            Tokens = tokens,
            ToolCalls = tools
        };
    }
}
