/*
 * Decides whether incoming operator work may take new occupancy, join an objective it already
 * holds, or must wait, by checking it against the recorded work in its tenant. Decide validates
 * the incoming identity and footprint, then walks the existing list once and returns a Defer with
 * a reason at the first problem. Only when every entry passes does it choose between acquiring
 * occupancy and joining the single matching objective.
 */
namespace SydeTor.Agent.Business;

public static class OperatorWorkOccupancyPolicy
{
    public static OperatorWorkOccupancyDecision Decide(
        OperatorWorkOccupancyRequest incoming,
        IReadOnlyList<OperatorWorkOccupancyExisting> existing)
    {
        if (incoming is null || !ValidIdentity(incoming.Identity))
            return Defer(OperatorWorkOccupancyReason.InvalidIncoming);

        if (!ValidFootprint(incoming.FootprintComplete, incoming.Resources))
            return Defer(OperatorWorkOccupancyReason.IncompleteFootprint);

        // A null list or one over 1024 entries counts as unknown state and defers; an empty list
        // passes and leads to AcquireNewOccupancy.
        if (existing is null || existing.Count > 1024)
            return Defer(OperatorWorkOccupancyReason.UnknownExisting);

        var identity = incoming.Identity;
        // Set from the one existing entry whose identity equals the incoming one; staying null
        // selects new occupancy at the end.
        Guid? ownObjectiveId = null;
        foreach (var work in existing)
        {
            var other = work?.Identity;
            // Any malformed entry, missing objective or other tenant makes the whole picture
            // unreliable, so the decision defers rather than skipping that entry.
            if (work is null || !ValidIdentity(other)
                || work.ObjectiveId is null || work.ObjectiveId == Guid.Empty
                || other!.TenantId != identity.TenantId)
                return Defer(OperatorWorkOccupancyReason.UnknownExisting);

            if (!ValidFootprint(work.FootprintComplete, work.Resources))
                return Defer(OperatorWorkOccupancyReason.IncompleteFootprint);
            if (!Enum.IsDefined(work.State))
                return Defer(OperatorWorkOccupancyReason.UnknownExisting);

            // An equal identity can be joined only if its resources match exactly and its state is
            // settled.
            if (other == identity)
            {
                if (!SameFootprint(incoming.Resources, work.Resources))
                    return Defer(OperatorWorkOccupancyReason.IdentityDrift);
                if (work.State == OperatorWorkOccupancyState.UncertainEffect)
                    return Defer(OperatorWorkOccupancyReason.UncertainEffect);
                if (work.State == OperatorWorkOccupancyState.Unknown)
                    return Defer(OperatorWorkOccupancyReason.UnknownExisting);
                // A second entry with the same identity leaves it unclear which objective to join.
                if (ownObjectiveId is not null)
                    return Defer(OperatorWorkOccupancyReason.DuplicateOwnObjective);
                ownObjectiveId = work.ObjectiveId;
                continue;
            }

            // A different identity that reuses the operation or trigger id is reported as drift.
            if (other.OperationId == identity.OperationId
                || other.TriggerId == identity.TriggerId)
                return Defer(OperatorWorkOccupancyReason.IdentityDrift);
            if (other.SourceId == identity.SourceId)
                return Defer(OperatorWorkOccupancyReason.SameSource);
            if (work.State == OperatorWorkOccupancyState.LiveLease)
                return Defer(OperatorWorkOccupancyReason.LiveLease);
            if (work.State == OperatorWorkOccupancyState.UncertainEffect)
                return Defer(OperatorWorkOccupancyReason.UncertainEffect);
            // Only QuiescentRetained entries get past here, and they block only on a resource
            // conflict.
            if (work.State != OperatorWorkOccupancyState.QuiescentRetained)
                return Defer(OperatorWorkOccupancyReason.UnknownExisting);
            if (Overlaps(incoming.Resources, work.Resources))
                return Defer(OperatorWorkOccupancyReason.OverlappingResource);
        }

        return ownObjectiveId is null
            ? new(OperatorWorkOccupancyDecisionKind.AcquireNewOccupancy, OperatorWorkOccupancyReason.NoOverlap)
            : new(
                OperatorWorkOccupancyDecisionKind.JoinOwnObjective,
                OperatorWorkOccupancyReason.ExactOwnObjective,
                ownObjectiveId);
    }

    private static OperatorWorkOccupancyDecision Defer(OperatorWorkOccupancyReason reason)
        => new(OperatorWorkOccupancyDecisionKind.Defer, reason);

    private static bool ValidIdentity(OperatorWorkOccupancyIdentity? identity)
        => identity is not null
           && identity.TenantId > 0
           && identity.EmployeeId > 0
           && identity.TriggerId > 0
           && ValidText(identity.OperationId, 150)
           && ValidText(identity.OperatorId, 450)
           && ValidText(identity.AgentId, 450)
           && ValidText(identity.SourceId, 200)
           && ValidHash(identity.PayloadSha256)
           && ValidHash(identity.WorkSha256);

    private static bool ValidFootprint(
        bool complete,
        IReadOnlyList<OperatorWorkResource>? resources)
    {
        // A footprint must be marked complete and hold 1 to 128 resources, so occupancy is never
        // judged on a partial view.
        if (!complete || resources is null
            || resources.Count is < 1 or > 128)
            return false;

        // Keyed on Domain and Target, so one resource cannot appear twice even with different
        // access.
        var seen = new HashSet<(string, string)>();
        foreach (var resource in resources)
        {
            if (resource is null || !ValidText(resource.Domain, 100)
                || !ValidText(resource.Target, 256)
                || resource.Access is not (OperatorWorkResourceAccess.Read or OperatorWorkResourceAccess.Write)
                || !seen.Add((resource.Domain, resource.Target)))
                return false;
        }

        return true;
    }

    private static bool Overlaps(
        IReadOnlyList<OperatorWorkResource> incoming,
        IReadOnlyList<OperatorWorkResource> existing)
    {
        // Conflict needs equal Domain and Target plus at least one Write: Read against Read on one
        // target passes, Read against Write defers.
        foreach (var left in incoming)
        foreach (var right in existing)
            if (left.Domain == right.Domain && left.Target == right.Target
                && (left.Access == OperatorWorkResourceAccess.Write
                    || right.Access == OperatorWorkResourceAccess.Write))
                return true;
        return false;
    }

    /// <summary>
    /// Order does not matter: counts must match and each incoming resource must be found in the
    /// existing list.
    /// </summary>
    private static bool SameFootprint(
        IReadOnlyList<OperatorWorkResource> incoming,
        IReadOnlyList<OperatorWorkResource> existing)
        => incoming.Count == existing.Count
           && incoming.All(resource => existing.Contains(resource));

    private static bool ValidText(string? value, int max)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= max && value.All(c => !char.IsControl(c));

    /// <summary>
    /// Exactly 64 characters of 0-9 and uppercase A-F; a lowercase digest fails.
    /// </summary>
    private static bool ValidHash(string? value)
        => value is { Length: 64 }
           && value.All(c => (c is >= '0' and <= '9') || (c is >= 'A' and <= 'F'));
}
