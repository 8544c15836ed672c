using System.Text.Json;
using SydeTor.Agent.Runtime;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

/// <summary>Creates the real assistant wiring for one candidate, then discards it.</summary>
public interface IAgentHarnessExperimentTrial : IAsyncDisposable
{
    IAgentTurnRunner Runner { get; }
    AgentTurnRequest Request { get; }

    /// <summary>Owner-readable proof from the same retained host that prepared this candidate.</summary>
    Task<HarnessTrialObservation?> VerifyAsync(CancellationToken ct);
}
