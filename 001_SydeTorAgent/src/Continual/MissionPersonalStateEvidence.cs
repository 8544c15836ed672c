/*
 * Captures a mission's view of personal-state facts from one source record for one account, and
 * later checks that this view still holds. CaptureAsync stores the sorted fact ids, a digest of
 * the facts and a JSON summary. ValidateAsync rebuilds the id list and the digest from the
 * repository and rejects any difference. Both methods derive the effective and known times from
 * the mission in the same way, so validation needs the same mission settings used at capture.
 */
using SydeTor.Abstractions.Context;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

public static class MissionPersonalStateEvidence
{
    public static async Task<MissionObservedState?> CaptureAsync(IContextFactRepository repository, string sourceRecordId, Guid accountId, MissionDefinition mission, CancellationToken ct)
    {
        var records = (await repository.ListBySourceRecordIdsAsync([sourceRecordId], ct)).Where(f => f.SourceAccountId == accountId && !string.IsNullOrWhiteSpace(f.StateKey)).ToArray();
        // Returns null when the source has no stateful facts for the account, or more than 200,
        // which is the search limit in ReadAsync.
        if (records.Length is 0 or > 200) return null;
        var ids = records.Select(f => f.Id).Order().ToArray();
        // Model-authored plans use no stored evidence time, so the read runs at the current time
        // with no known-at bound.
        var effective = mission.PlanIsModelAuthored ? null : mission.EvidenceEffectiveAtUtc;
        var known = mission.PlanIsModelAuthored ? null : mission.EvidenceKnownAtUtc;
        var facts = await ReadAsync(repository, ids, accountId, effective, known, ct);
        if (facts.Count is 0) return null;
        var summary = JsonSerializer.Serialize(facts.OrderBy(f => f.Id).Select(f => new { f.Id, f.StateKey, f.StateStatus, f.ValidFrom, f.SourceRecordId }));
        return new(MissionEvidenceKind.PersonalState, "source:" + sourceRecordId, Digest(facts), accountId.ToString("D"))
        {
            ClaimIds = ids,
            EffectiveAtUtc = effective,
            KnownAtUtc = known,
            StateSummary = summary
        };
    }

    public static async Task<bool> ValidateAsync(IContextFactRepository repository, MissionObservedState observed, MissionDefinition mission, CancellationToken ct)
    {
        // Target holds "source:" plus the record id, and the [7..] slice below strips that
        // seven-character prefix.
        if (observed.Kind != MissionEvidenceKind.PersonalState || !observed.Target.StartsWith("source:") || observed.ClaimIds.Count is 0 or > 200 || !Guid.TryParse(observed.AccountId, out var account)) return false;
        var effective = mission.PlanIsModelAuthored ? null : mission.EvidenceEffectiveAtUtc;
        var known = mission.PlanIsModelAuthored ? null : mission.EvidenceKnownAtUtc;
        if (observed.EffectiveAtUtc != effective || observed.KnownAtUtc != known) return false;
        var freshRecords = await repository.ListBySourceRecordIdsAsync([observed.Target[7..]], ct);
        var freshIds = freshRecords.Where(f => f.SourceAccountId == account && !string.IsNullOrWhiteSpace(f.StateKey)).Select(f => f.Id).Order().ToArray();
        // Any fact added to or removed from the source since capture makes the sorted id lists
        // differ.
        if (!freshIds.SequenceEqual(observed.ClaimIds.Order())) return false;
        var facts = await ReadAsync(repository, observed.ClaimIds, account, observed.EffectiveAtUtc, observed.KnownAtUtc, ct);
        return facts.Count > 0 && Digest(facts) == observed.VersionDigest;
    }

    private static Task<IReadOnlyList<ContextFact>> ReadAsync(IContextFactRepository repository, IReadOnlyList<Guid> ids, Guid account, DateTimeOffset? effective, DateTimeOffset? known, CancellationToken ct)
        => repository.SearchAsync(new ContextFactQuery
        {
            CandidateFactIds = ids,
            AllowedSourceAccountIds = new HashSet<Guid> { account },
            EffectiveAt = effective ?? DateTimeOffset.UtcNow,
            KnownAt = known,
            IncludeSensitive = false,
            IncludeSuperseded = false,
            Limit = 200
        }, ct);

    /// <summary>
    /// Sorting by Id fixes the JSON order, so the same facts give the same digest whatever order
    /// the search returns them in.
    /// </summary>
    private static string Digest(IReadOnlyList<ContextFact> facts) => MissionVerification.Digest(JsonSerializer.Serialize(facts.OrderBy(f => f.Id).Select(f => new
    {
        f.Id,
        f.NormalizedKey,
        f.Text,
        f.StateKey,
        f.StateStatus,
        f.ValidFrom,
        f.ExpiresAt,
        f.SourceAccountId,
        f.SourceRecordId,
        f.Confidence,
        f.IsUserConfirmed
    })));
}
