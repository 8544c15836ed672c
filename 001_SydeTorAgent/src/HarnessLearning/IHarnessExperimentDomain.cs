namespace SydeTor.HarnessLearning;

/// <summary>Runs one trial of a candidate harness and reports what was observed.</summary>
public interface IHarnessExperimentDomain
{
    Task<HarnessTrialObservation> RunAsync(HarnessTrialRequest request, CancellationToken ct);
}
