/*
 * Declares a social prospecting journal that saves candidates, reads work, reserves a dispatch by
 * id and records its outcome, together with the social follow states.
 */
using System.Text.Json;
using SydeTor.Agent.Library;
using SydeTor.Agent.Tools;

namespace SydeTor.Agent.Marketing;

public interface ISocialProspectingJournal
{
    Task SaveCandidateAsync(SocialProspectEvidence evidence, CancellationToken ct);
    Task<IReadOnlyList<SocialProspectWork>> ReadWorkAsync(CancellationToken ct);
    Task<bool> ReserveDispatchAsync(Guid id, CancellationToken ct);
    Task RecordOutcomeAsync(Guid id, SocialFollowOutcome outcome, CancellationToken ct);
}

public enum SocialFollowState { Candidate, Dispatching, Following, Pending, Uncertain, NotDispatched, Suppressed }
