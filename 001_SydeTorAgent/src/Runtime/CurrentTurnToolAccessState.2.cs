/*
 * Enforces per-turn caps on communication tool use, using Interlocked operations so concurrent
 * calls stay consistent. One broad lookup slot can be claimed by either a single lookup or one
 * named workflow; the other methods are independent counters checked against caps the caller
 * supplies.
 */
namespace SydeTor.Agent.Runtime;

public sealed class CurrentTurnToolAccessState
{
    /// <summary>
    /// Null until the first broad claim, then holds "single" or "workflow:{id}" for the rest of the
    /// turn.
    /// </summary>
    private string? _broadCommunicationLookupOwner;
    private int _broadCommunicationWorkflowSteps;
    private int _specificCommunicationReads;
    private int _boundedBroadCommunicationLookups;
    private int _boundedBroadCommunicationWorkflowSteps;

    public bool TryBeginBroadCommunicationLookup()
        => Interlocked.CompareExchange(ref _broadCommunicationLookupOwner, "single", null) is null;

    public bool TryUseBroadCommunicationWorkflow(string workflowId, int maxSteps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSteps, 1);
        var owner = $"workflow:{workflowId}";
        // Claims the slot when it is empty; the same workflow id may continue, while any other
        // owner is refused without counting a step.
        var current = Interlocked.CompareExchange(ref _broadCommunicationLookupOwner, owner, null);
        if (current is not null && !current.Equals(owner, StringComparison.Ordinal))
            return false;

        // Failed attempts still count, so with maxSteps 2 the calls return true, true, then false
        // from then on.
        var step = Interlocked.Increment(ref _broadCommunicationWorkflowSteps);
        return step <= maxSteps;
    }

    public bool TryUseSpecificCommunicationRead(int maxReads)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxReads, 1);
        var attempt = Interlocked.Increment(ref _specificCommunicationReads);
        return attempt <= maxReads;
    }

    public bool TryUseBoundedBroadCommunicationLookups(int maxLookups)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLookups, 1);
        var attempt = Interlocked.Increment(ref _boundedBroadCommunicationLookups);
        return attempt <= maxLookups;
    }

    public bool TryUseBoundedBroadCommunicationWorkflow(int maxSteps)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSteps, 1);
        var step = Interlocked.Increment(ref _boundedBroadCommunicationWorkflowSteps);
        return step <= maxSteps;
    }
}
