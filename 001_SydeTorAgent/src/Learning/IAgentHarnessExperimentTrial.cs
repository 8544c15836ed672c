/*
 * Contract for a trial run of an operator request under a candidate harness; the trial exposes its
 * runner and request, and VerifyAsync returns an observation.
 */
using SydeTor.Agent.Runtime;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

/// <summary>
/// One isolated execution of the exact operator request under a complete
/// candidate harness. Disposing the trial releases its private copy; the
/// candidate never becomes production through this interface.
/// </summary>
public interface IAgentHarnessExperimentTrial : IAsyncDisposable
{
    IAgentTurnRunner Runner { get; }

    AgentTurnRequest Request { get; }

    Task<HarnessTrialObservation> VerifyAsync(CancellationToken ct);
}
