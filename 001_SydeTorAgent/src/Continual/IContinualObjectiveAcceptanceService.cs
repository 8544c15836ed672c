namespace SydeTor.Agent.Continual;

public interface IContinualObjectiveAcceptanceService
{
    Task<ContinualAcceptanceVerdict> EvaluateAsync(
        ContinualAcceptanceRequest request, CancellationToken ct = default);

    /// <summary>
    /// The default is false, so implementations must override it to require a retained candidate.
    /// </summary>
    bool RequiresRetainedVerificationCandidate => false;
}
