/*
 * A disposable harness experiment trial that pairs a runner with its request; VerifyAsync returns
 * the trial's observation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

public interface IAgentHarnessExperimentTrial : IAsyncDisposable
{
    IAgentTurnRunner Runner { get; }
    AgentTurnRequest Request { get; }

    Task<HarnessTrialObservation> VerifyAsync(CancellationToken ct);
}
