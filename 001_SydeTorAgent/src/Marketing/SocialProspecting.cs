/*
 * Journal for social follow prospecting: save candidate evidence, read the open work, reserve a
 * prospect for dispatch by id, then record the follow outcome.
 */
namespace SydeTor.Agent.Marketing;

public enum SocialFollowState
{
    Candidate,
    Dispatching,
    Following,
    Pending,
    Uncertain,
    NotDispatched,
    Suppressed,
}

public interface ISocialProspectingJournal
{
    Task SaveCandidateAsync(SocialProspectEvidence evidence, CancellationToken ct);

    Task<IReadOnlyList<SocialProspectWork>> ReadWorkAsync(CancellationToken ct);

    /// <summary>
    /// Returns a bool, so a caller learns whether it obtained the reservation before it records an
    /// outcome.
    /// </summary>
    Task<bool> ReserveDispatchAsync(Guid id, CancellationToken ct);

    Task RecordOutcomeAsync(Guid id, SocialFollowOutcome outcome, CancellationToken ct);
}
