/*
 * Decides whether an agent action falls inside a mission's granted resources and effects, derives
 * delegated authority, and watches a mission budget deadline. Evaluate rejects invalid records,
 * partition mismatches, unclassified effects and exclusions, then unions the effects of matching
 * grants, using Covers to match web origins, exact identities and directory prefixes.
 * MissionBudgetDeadlineMonitor starts a polling loop in its constructor that cancels its linked
 * token once the ledger's deadline passes or a read fails. DisposeAsync stops that loop and awaits
 * it.
 */
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.Tools;

namespace SydeTor.Agent.Continual;

public sealed record MissionAuthority
{
    public int SchemaVersion { get; init; } = 1;
    public int Revision { get; init; } = 1;
    public required string PrincipalId { get; init; }
    public required string PartitionKey { get; init; }
    public required string AssignmentReference { get; init; }
    public IReadOnlyList<MissionResourceGrant> Grants { get; init; } = [];
    public IReadOnlyList<MissionResourceGrant> Exclusions { get; init; } = [];
    public IReadOnlyList<Guid> DelegationLineage { get; init; } = [];
    public IReadOnlyDictionary<Guid, int> DelegationAuthorityRevisions { get; init; } = new Dictionary<Guid, int>();
    public bool AssignmentInterpreted { get; init; }
    public PersonalRecurrenceIntent? PersonalRecurrence { get; init; }
    public string? InitialAuthorityHash { get; init; }
    public string? DeploymentRequestEvidence { get; init; }
    public IReadOnlyDictionary<string, string> EnvironmentBindings { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Checks run in order, and each failure returns SkipOutsideMission with its reason, so a
    /// matching exclusion wins over any grant.
    /// </summary>
    public MissionAuthorityResult Evaluate(MissionAction action)
    {
        MissionAuthorityResult Skip(string reason) => new(
            MissionAuthorityDecision.SkipOutsideMission,
            reason);
        if (SchemaVersion != 1 || Revision < 1 || string.IsNullOrWhiteSpace(PrincipalId) || string.IsNullOrWhiteSpace(AssignmentReference))
        {
            return Skip("invalid-authority");
        }
        if (PartitionKey != action.PartitionKey) return Skip("partition-mismatch");
        if (action.Effects == MissionEffect.None) return Skip("unclassified-effect");
        // An exclusion applies when it covers the resource and shares at least one effect bit with
        // the action.
        if (Exclusions.Any(g => Covers(g.Resource, action.Resource) && (g.Effects & action.Effects) != 0))
                return Skip("explicit-exclusion");
        var allowed = MissionEffect.None;
        // Grants without provenance are ignored, and implicit grants lose Destructive, Autonomy,
        // CredentialAccess and Security. For example, an implicit Read|Destructive grant yields
        // only Read, so a Destructive action is skipped.
        foreach (var grant in Grants.Where(g => Covers(g.Resource, action.Resource) && !string.IsNullOrWhiteSpace(g.Provenance)))
            allowed |= grant.Explicit
                ? grant.Effects
                : grant.Effects & ~(MissionEffect.Destructive | MissionEffect.Autonomy | MissionEffect.CredentialAccess | MissionEffect.Security);
        // Every requested effect bit must be allowed, though the bits may come from several
        // matching grants.
        if ((allowed & action.Effects) != action.Effects)
            return Skip("outside-mission-resources-or-effects");
        return new(MissionAuthorityDecision.ExecuteWithinMission, "mission-resource-grant");
    }

    /// <summary>
    /// Revision is unchanged, and the parent's revision is written into a new dictionary, so the
    /// source record's map is not modified.
    /// </summary>
    public MissionAuthority Delegate(Guid parentId, string principalId) => this with
    {
        PrincipalId = principalId,
        DelegationLineage = [.. DelegationLineage, parentId],
        AssignmentInterpreted = true,
        DelegationAuthorityRevisions = new Dictionary<Guid, int>(DelegationAuthorityRevisions) { [parentId] = Revision }
    };

    private static bool Covers(MissionResource grant, MissionResource action)
    {
        // A web origin grant covers any endpoint with the same scheme and authority, but only when
        // the grant's path is exactly "/" and it has no query.
        if (grant.Kind == MissionResourceKind.WebOrigin && action.Kind == MissionResourceKind.Endpoint
            && Uri.TryCreate(grant.Identity, UriKind.Absolute, out var grantedOrigin)
            && Uri.TryCreate(action.Identity, UriKind.Absolute, out var actionEndpoint)
            && grantedOrigin.Scheme is "http" or "https"
            && actionEndpoint.Scheme == grantedOrigin.Scheme
            && grantedOrigin.Authority == actionEndpoint.Authority
            && grantedOrigin.AbsolutePath == "/" && grantedOrigin.Query.Length == 0)
            return true;
        var fileIdentity = action.Kind is MissionResourceKind.File or MissionResourceKind.Directory;
        // File and directory identities compare case-insensitively on Windows only, and all other
        // identities compare ordinally.
        var comparison = fileIdentity && OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (grant.Kind == action.Kind && string.Equals(grant.Identity, action.Identity, comparison))
            return true;
        // Apart from an exact match, only a directory grant can cover a file or directory action,
        // and it does so by prefix.
        if (!fileIdentity || grant.Kind != MissionResourceKind.Directory)
            return false;
        // The appended separator stops a grant for /data from covering /database, because the
        // prefix becomes /data/. TrimEnd keeps a trailing separator from being doubled.
        return action.Identity.StartsWith(
            grant.Identity.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            comparison);
    }
}

public sealed class MissionBudgetDeadlineMonitor : IAsyncDisposable
{
    private readonly CancellationTokenSource _lifetime;
    private readonly Task _watch;
    public CancellationToken Token => _lifetime.Token;
    public bool DeadlineExpired { get; private set; }
    public MissionBudgetDeadlineMonitor(SydeTor.Abstractions.Budgets.IMissionBudgetLedger ledger,
        Guid profile, string? reference, TimeProvider time, CancellationToken ct)
    {
        // The ledger is required only when a reference is given. With a null reference no watch
        // runs, and Token just follows ct.
        if (reference is not null && ledger is null)
            throw new InvalidOperationException("Mission budget ledger unavailable.");
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _watch = reference is null ? Task.CompletedTask : WatchAsync(ledger!, profile, reference, time);
    }
    private async Task WatchAsync(SydeTor.Abstractions.Budgets.IMissionBudgetLedger ledger,
        Guid profile, string reference, TimeProvider time)
    {
        // Cancellation from the monitor's own token ends the loop quietly. Any other error cancels
        // the token so dependent work stops, then rethrows, which surfaces when DisposeAsync
        // awaits the task.
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                var snapshot = await ledger.ReadAsync(profile, reference, _lifetime.Token).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Mission budget disappeared during execution.");
                var now = time.GetUtcNow();
                if (snapshot.Limits.DeadlineUtc <= now)
                {
                    DeadlineExpired = true;
                    await _lifetime.CancelAsync().ConfigureAwait(false);
                    return;
                }
                // Waits for whichever is shorter, the time left or the refresh interval, and a
                // missing deadline uses the interval. With 5 s left and a longer interval, it
                // waits 5 s and then sees the expiry.
                var delay = snapshot.Limits.DeadlineUtc is { } deadline && deadline - now < ContinualObjectiveProcessor.DeadlineRefreshInterval
                    ? deadline - now : ContinualObjectiveProcessor.DeadlineRefreshInterval;
                await Task.Delay(delay, time, _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { await _lifetime.CancelAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Cancels first so the loop can exit, then awaits it. The token source is disposed even if the
    /// loop faulted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        try { await _watch.ConfigureAwait(false); } finally { _lifetime.Dispose(); }
    }
}

public sealed record MissionOutcomeInspection(string ToolName, string DispatchInputJson, string InspectUrl, string? ExpectedBodySha256);
