/*
 * Runs one learning trial through the agent's real turn runner and reports how it went. It opens a
 * trial with the injected factory and requires the turn to be pinned to one provider and model,
 * with route fallback off and a positive token cap within the request's limit. It then streams the
 * runner's events to count tokens and tool calls and to note completion or failure. Finally it
 * overlays those counts on the trial's own verification result and disposes the trial once it has
 * been opened.
 */
using SydeTor.Agent.Runtime;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

/// <summary>
/// Adapts the generic learning engine to the Agent's actual turn pipeline.
/// </summary>
public sealed class AgentHarnessExperimentDomain : IHarnessExperimentDomain
{
    /// <summary>
    /// Creates the trial (turn, runner and verifier) for each request; RunAsync owns the trial it
    /// returns.
    /// </summary>
    private readonly Func<HarnessTrialRequest, CancellationToken, Task<IAgentHarnessExperimentTrial>> openTrial;

    public AgentHarnessExperimentDomain(
        Func<HarnessTrialRequest, CancellationToken, Task<IAgentHarnessExperimentTrial>> openTrial) =>
        this.openTrial = openTrial;

    public async Task<HarnessTrialObservation> RunAsync(
        HarnessTrialRequest request,
        CancellationToken ct)
    {
        var trial = await openTrial(request, ct).ConfigureAwait(false);
        try
        {
            var turn = trial.Request;
            // The `is not > 0` pattern rejects null limits and a cap of 0, which also makes the
            // dereference below safe; a cap of 5000 against a TokenLimit of 4000 is rejected too.
            if (string.IsNullOrWhiteSpace(turn.ProviderOverride)
                || string.IsNullOrWhiteSpace(turn.ModelOverride)
                || !turn.DisableRouteFallback
                || turn.ExecutionLimits?.MaxCumulativeTokens is not > 0
                || turn.ExecutionLimits.MaxCumulativeTokens > request.TokenLimit)
            {
                throw new InvalidOperationException(
                    "Agent experiments require an exact route and bounded execution.");
            }

            long? tokens = null;
            var tools = 0;
            var complete = false;
            var failed = false;
            var route = true;

            await foreach (var evt in trial.Runner
                .RunAsync(turn, ct)
                .ConfigureAwait(false))
            {
                switch (evt)
                {
                    case TurnUsageReported u:
                        // Once any usage report names a different provider or model, route stays
                        // false for the rest of the stream.
                        route &= u.Provider == turn.ProviderOverride
                            && u.Model == turn.ModelOverride;
                        if (u.InputTokens < 0 || u.OutputTokens < 0)
                        {
                            throw new InvalidDataException("Negative usage receipt.");
                        }
                        // checked makes an overflow throw instead of wrapping. Reports of 100
                        // input and 20 output tokens add 120. Tokens stays null if no usage event
                        // arrives.
                        tokens = checked(tokens.GetValueOrDefault()
                            + u.InputTokens + u.OutputTokens);
                        break;
                    case Runtime.ToolCallCompleted:
                        tools++;
                        break;
                    case Runtime.TurnCompleted:
                        complete = true;
                        break;
                    // A failure flag zeroes the score even if a TurnCompleted event was also seen.
                    case TurnErrored or TurnAbandoned:
                        failed = true;
                        break;
                }
            }

            var observation = await trial.VerifyAsync(ct).ConfigureAwait(false);
            // For example, a verified score of 0.8 becomes 0 when the turn never completed or
            // errored, and invariants fail if the route drifted.
            return observation with
            {
                Score = complete && !failed ? observation.Score : 0,
                InvariantsPassed = route && observation.InvariantsPassed,
                Tokens = tokens,
                ToolCalls = tools
            };
        }
        finally
        {
            if (trial is not null)
            {
                await trial.DisposeAsync();
            }
        }
    }
}
