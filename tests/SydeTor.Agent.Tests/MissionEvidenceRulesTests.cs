/*
 * Tests that personal-state evidence captured from a source record stays valid only while the same
 * state facts and the mission's evidence time are unchanged. An in-memory fact repository filters
 * by source record id, and its search filters by candidate ids and allowed source accounts, up to
 * the limit.
 */
using SydeTor.Abstractions.Context;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Tests;

public sealed class MissionEvidenceRulesTests
{
    private sealed class FactRepository : IContextFactRepository
    {
        public List<ContextFact> Facts { get; } = [];

        public Task<IReadOnlyList<ContextFact>> ListBySourceRecordIdsAsync(IReadOnlyList<string> sourceRecordIds, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ContextFact>>(Facts.Where(f => sourceRecordIds.Contains(f.SourceRecordId)).ToList());

        public Task<IReadOnlyList<ContextFact>> SearchAsync(ContextFactQuery query, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ContextFact>>(Facts
                .Where(f => query.CandidateFactIds.Contains(f.Id) && f.SourceAccountId is { } account && query.AllowedSourceAccountIds!.Contains(account))
                .Take(query.Limit).ToList());
    }

    [Fact]
    public async Task A_personal_state_snapshot_validates_only_while_its_facts_and_time_window_are_unchanged()
    {
        var account = Guid.NewGuid();
        var repository = new FactRepository();
        // Only this first fact carries a StateKey and StateStatus; the second has neither.
        repository.Facts.Add(new ContextFact { Id = Guid.NewGuid(), Text = "Order 17 shipped", StateKey = "order:17", StateStatus = "shipped", SourceAccountId = account, SourceRecordId = "mail-1" });
        repository.Facts.Add(new ContextFact { Id = Guid.NewGuid(), Text = "Likes tea", SourceAccountId = account, SourceRecordId = "mail-1" });
        var mission = new MissionDefinition
        {
            OwnerId = "owner", SuccessCriteria = ["the order arrived"], EvidenceRequirements = [],
            EvidenceEffectiveAtUtc = DateTimeOffset.UtcNow.AddDays(-1),
        };

        // Captures evidence for source mail-1 under the mission's effective time.
        var observed = await MissionPersonalStateEvidence.CaptureAsync(repository, "mail-1", account, mission, default);

        // Only the fact that records a state is captured.
        Assert.NotNull(observed);
        Assert.Equal([repository.Facts[0].Id], observed.ClaimIds);
        Assert.True(await MissionPersonalStateEvidence.ValidateAsync(repository, observed, mission, default));
        // Another time window than the one captured under is refused.
        Assert.False(await MissionPersonalStateEvidence.ValidateAsync(repository, observed, mission with { EvidenceEffectiveAtUtc = DateTimeOffset.UtcNow }, default));
        // An edit in place changes the digest.
        repository.Facts[0] = repository.Facts[0] with { StateStatus = "returned" };
        // Changing StateStatus in place invalidates the capture.
        Assert.False(await MissionPersonalStateEvidence.ValidateAsync(repository, observed, mission, default));
        // A state fact added to the source since the capture is refused too.
        repository.Facts[0] = repository.Facts[0] with { StateStatus = "shipped" };
        // Restoring the status in a new record makes it valid again, so the check compares
        // content, not instance.
        Assert.True(await MissionPersonalStateEvidence.ValidateAsync(repository, observed, mission, default));
        repository.Facts.Add(new ContextFact { Id = Guid.NewGuid(), StateKey = "order:18", SourceAccountId = account, SourceRecordId = "mail-1" });
        // A new state fact for the same source and account invalidates the capture even though the
        // captured fact is unchanged.
        Assert.False(await MissionPersonalStateEvidence.ValidateAsync(repository, observed, mission, default));
    }
}
