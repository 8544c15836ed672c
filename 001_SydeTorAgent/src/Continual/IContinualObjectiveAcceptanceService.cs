namespace SydeTor.Agent.Continual;

public interface IContinualObjectiveAcceptanceService
{
    Task<ContinualAcceptanceVerdict> EvaluateAsync(
        ContinualAcceptanceRequest request, CancellationToken ct = default);

    /// <summary>
    /// The default is false, so implementations must override it to require a retained candidate.
    /// </summary>
    bool RequiresRetainedVerificationCandidate => false;

    /// <summary>
    /// The default is false; an implementation that judges against a saved candidate returns true
    /// so the candidate is checkpointed before evaluation.
    /// </summary>
    bool RequiresExecutionCheckpoint => false;
}
