/*
 * Runs one prospecting cycle against a validated plan, researching candidates only while the
 * journal holds no work. Each run then reconciles journaled work against the account's actual
 * following list. Before doing anything it checks that the connected account matches the plan. New
 * follows are sent only when the plan enables them and the following list is complete, each after
 * a journal reservation. Items already in flight are re-checked but never followed again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SydeTor.Agent.Marketing;

/// <summary>Coordinates reviewed research and verified following. A bio match is not outreach permission.</summary>
public sealed class SocialProspectingCycle
{
    private readonly ISocialProspectingChannel _channel;
    private readonly ISocialProspectingJournal _journal;
    private readonly TimeProvider _clock;
    public SocialProspectingCycle(ISocialProspectingChannel channel, ISocialProspectingJournal journal, TimeProvider? clock = null) { _channel = channel; _journal = journal; _clock = clock ?? TimeProvider.System; }
    public async Task<SocialCycleResult> RunAsync(SocialProspectingPlan plan, CancellationToken ct = default)
    {
        plan.Validate();
        var self = await _channel.GetSelfAsync(ct).ConfigureAwait(false);
        // Stops before any search or follow if the connected account is not the one the plan
        // approved.
        if (self.Id != plan.AccountId) throw new InvalidOperationException("The connected X account changed. No research or follow was dispatched.");
        var work = await _journal.ReadWorkAsync(ct).ConfigureAwait(false);
        int found = 0, matched = 0, following = 0, pending = 0, uncertain = 0;
        if (work.Count == 0)
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await foreach (var candidate in _channel.SearchStreamAsync(plan.Query, ct).ConfigureAwait(false))
            {
                // Duplicates are dropped before the cap check, so only unique ids count. The
                // eleventh unique candidate ends the search, which means found never exceeds 10,
                // and candidates rejected below still count toward it.
                if (!seen.Add(candidate.Id)) continue;
                if (found >= 10) break;
                found++;
                if (!SocialProspectingPlan.ValidSubjectId(candidate.Id) || !SocialProspectingPlan.ValidHandle(candidate.Handle) || candidate.Id == self.Id || candidate.Protected || plan.ExcludedHandles.Contains(candidate.Handle, StringComparer.OrdinalIgnoreCase)) continue;
                var bio = LeadDiscovery.Normalize(candidate.Bio);
                // Phrases are normalized and de-duplicated ignoring case. With no phrases, All is
                // true and every eligible candidate qualifies.
                var required = plan.RequiredPhrases.Select(LeadDiscovery.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (!required.All(p => bio.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;
                // The saved evidence carries the normalized bio, not the raw one.
                await _journal.SaveCandidateAsync(new SocialProspectEvidence(candidate with { Bio = bio }, plan.Query, required, _clock.GetUtcNow()), ct).ConfigureAwait(false);
                matched++;
            }
            // Work is re-read so that candidates saved just now can be acted on in this run.
            work = await _journal.ReadWorkAsync(ct).ConfigureAwait(false);
        }
        // The cycle ends early when there is no work, or when follows are disabled and no item is
        // Dispatching, Pending or Uncertain.
        if (work.Count == 0 || (!plan.FollowEnabled && !work.Any(x => x.State is SocialFollowState.Dispatching or SocialFollowState.Pending or SocialFollowState.Uncertain))) return new SocialCycleResult(found, matched, 0, 0, 0, "Research saved. No follows authorized or no matching public bios found.");
        var actual = await _channel.GetFollowingAsync(self.Id, ct).ConfigureAwait(false);
        foreach (var item in work)
        {
            // Following, NotDispatched and Suppressed are final and are not touched again.
            ct.ThrowIfCancellationRequested(); if (item.State is SocialFollowState.Following or SocialFollowState.NotDispatched or SocialFollowState.Suppressed) continue;
            // If the target is present in the following list, the item is marked Following
            // whatever its earlier state.
            if (actual.Ids.Contains(item.TargetId))
            {
                await _journal.RecordOutcomeAsync(item.Id, new SocialFollowOutcome(SocialFollowState.Following, "Verified in X following list."), ct).ConfigureAwait(false); following++; continue;
            }
            if (item.State is SocialFollowState.Dispatching or SocialFollowState.Pending or SocialFollowState.Uncertain)
            {
                // Dispatching becomes Uncertain and Pending stays Pending. Neither is followed
                // again, so a follow whose result was unknown is never repeated.
                var state = item.State == SocialFollowState.Pending ? SocialFollowState.Pending : SocialFollowState.Uncertain;
                await _journal.RecordOutcomeAsync(item.Id, new SocialFollowOutcome(state, "Not yet verified. No repeat follow will be sent."), ct).ConfigureAwait(false);
                if (state == SocialFollowState.Pending) pending++; else uncertain++; continue;
            }
            // A partial following list cannot prove the target is unfollowed, so no new follow is
            // sent.
            if (!plan.FollowEnabled) continue; if (!actual.Complete) continue;
            if (!await _journal.ReserveDispatchAsync(item.Id, ct).ConfigureAwait(false)) continue;
            var outcome = await _channel.FollowAsync(self.Id, item.TargetId, ct).ConfigureAwait(false);
            await _journal.RecordOutcomeAsync(item.Id, outcome, ct).ConfigureAwait(false);
            if (outcome.State == SocialFollowState.Following) following++; if (outcome.State == SocialFollowState.Pending) pending++; if (outcome.State == SocialFollowState.Uncertain) uncertain++;
            // After an Uncertain or NotDispatched outcome, the loop sends no further follows in
            // this run.
            if (outcome.State is SocialFollowState.Uncertain or SocialFollowState.NotDispatched) break;
        }
        // The reason text depends only on whether the following list was complete.
        return new SocialCycleResult(found, matched, following, pending, uncertain, actual.Complete ? "Cycle recorded. A follow is not a qualified lead or permission to message." : "Following lookup was incomplete; no new follows sent. Existing uncertain actions remain retained.");
    }
}
