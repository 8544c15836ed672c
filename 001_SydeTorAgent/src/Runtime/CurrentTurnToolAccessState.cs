/*
 * Holds usage caps as shared counters and one claim slot, all changed through Interlocked
 * operations so concurrent calls need no lock. Each Try method increments its counter before
 * comparing it with the caller's cap, so a refused call still counts and later calls with the same
 * cap stay refused. Broad lookups and broad workflows compete for one owner slot, which stays with
 * whoever claims it first.
 */
namespace SydeTor.Agent.Runtime;

public sealed class CurrentTurnToolAccessState
{
    /// <summary>
    /// Null until claimed, then either "single" or "workflow:" followed by an id.
    /// </summary>
    private string? _broadCommunicationLookupOwner;
    private int _broadCommunicationWorkflowSteps;
    private int _specificCommunicationReads;
    private int _boundedBroadCommunicationLookups;
    private int _boundedBroadCommunicationWorkflowSteps;
    private int _lastCitationAlias;

    /// <summary>
    /// Reserves a contiguous turn-wide citation range and returns its first alias.
    /// </summary>
    public int ReserveCitationAliases(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        int current;
        do
        {
            current = Volatile.Read(ref _lastCitationAlias);
            // With last alias 0 and count 3, this stores 3 and returns 1, reserving aliases 1 to
            // 3; the check keeps current + count from overflowing.
            if (current > int.MaxValue - count)
            {
                throw new InvalidOperationException(
                    "The turn-wide citation alias range was exhausted.");
            }
        }
        // Retries when another thread changed the value between the read and the swap, so reserved
        // ranges never overlap.
        while (Interlocked.CompareExchange(
            ref _lastCitationAlias,
            current + count,
            current) != current);
        return current + 1;
    }

    public bool TryBeginBroadCommunicationLookup() =>
        Interlocked.CompareExchange(ref _broadCommunicationLookupOwner, "single", null) is null;

    public bool TryUseBroadCommunicationWorkflow(string workflowId, int maxSteps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSteps, 1);

        var owner = $"workflow:{workflowId}";
        var currentOwner = Interlocked.CompareExchange(
            ref _broadCommunicationLookupOwner,
            owner,
            null);
        // The same workflow id may keep going; any other owner is refused without using a step.
        if (currentOwner is not null && !currentOwner.Equals(owner, StringComparison.Ordinal))
        {
            return false;
        }

        return Interlocked.Increment(ref _broadCommunicationWorkflowSteps) <= maxSteps;
    }

    public bool TryUseSpecificCommunicationRead(int maxReads)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxReads, 1);

        return Interlocked.Increment(ref _specificCommunicationReads) <= maxReads;
    }

    public bool TryUseBoundedBroadCommunicationLookups(int maxLookups)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLookups, 1);

        return Interlocked.Increment(ref _boundedBroadCommunicationLookups) <= maxLookups;
    }

    public bool TryUseBoundedBroadCommunicationWorkflow(int maxSteps)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSteps, 1);

        return Interlocked.Increment(ref _boundedBroadCommunicationWorkflowSteps) <= maxSteps;
    }
}
