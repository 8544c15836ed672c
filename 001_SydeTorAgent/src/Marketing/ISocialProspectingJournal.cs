/*
 * Two-phase journal for social follow decisions: candidates are saved and read back as work, a
 * dispatch is reserved by id with a bool result, and its outcome is then recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Marketing;

/// <summary>Durable two-phase owner of a follow decision and its outcome.</summary>
public interface ISocialProspectingJournal
{
    Task SaveCandidateAsync(SocialProspectEvidence evidence, CancellationToken ct);
    Task<IReadOnlyList<SocialProspectWork>> ReadWorkAsync(CancellationToken ct);
    Task<bool> ReserveDispatchAsync(Guid id, CancellationToken ct);
    Task RecordOutcomeAsync(Guid id, SocialFollowOutcome outcome, CancellationToken ct);
}
