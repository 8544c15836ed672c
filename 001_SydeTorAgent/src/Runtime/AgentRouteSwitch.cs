/*
 * Keeps the route-switch requests of one turn as an ordered list of receipts, at most one of which
 * is the published queued target. QueueAsync admits one request at a time and supersedes earlier
 * queued receipts. It saves through the supplied callback and publishes the new request only after
 * the save succeeds, restoring the prior target if saving fails. ChangeAsync moves a receipt
 * between states and saves it, while Close ends the turn and converts outstanding receipts. List
 * and flag access happens under one lock, and the published callback fires only after a successful
 * save.
 */
using System.Collections.Concurrent;
using Sha256 = System.Security.Cryptography.SHA256;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>Immutable route choices and ordered receipts for one terminal-agent turn.</summary>
public sealed class AgentRouteSwitch
{
    private readonly Func<Task> _persist;
    private readonly Action? _onPublished;
    private readonly object _gate = new();
    /// <summary>
    /// Serializes whole QueueAsync calls, including their awaited save, so two requests never
    /// interleave supersession and rollback; ChangeAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _writers = new(1, 1);
    private readonly List<RouteSwitchReceipt> _receipts = [];
    /// <summary>
    /// Request ID of the queued receipt that Pending may report; it is null while a new request is
    /// being saved, so an unsaved receipt is not reported as pending.
    /// </summary>
    private string? _published;
    private bool _closed;
    private bool _receiptWriteFailed;

    public AgentRouteSwitch(string turnId, Func<Task> persist, Action? published = null)
    {
        TurnId = turnId;
        _persist = persist;
        _onPublished = published;
    }

    public bool ReceiptWriteFailed
    {
        get { lock (_gate) return _receiptWriteFailed; }
    }

    public string TurnId { get; }

    /// <summary>Ordered copy of every stored receipt state.</summary>
    public IReadOnlyList<RouteSwitchReceipt> Snapshot()
    {
        lock (_gate) return _receipts.ToArray();
    }

    /// <summary>The latest unreplaced queued request, or none once the switch is closed.</summary>
    public RouteSwitchReceipt? Pending
    {
        get
        {
            // Both conditions are needed: during a save the new receipt is already Queued but
            // _published is still null, so this returns null.
            lock (_gate)
                return _closed ? null : _receipts.LastOrDefault(r =>
                    r.Status == RouteSwitchStatus.Queued && r.RequestId == _published);
        }
    }

    /// <summary>Validates one request, saves it before publication, then returns what happened.</summary>
    public async Task<RouteSwitchReceipt> QueueAsync(
        RouteSwitchReceipt requested,
        CancellationToken ct)
    {
        await _writers.WaitAsync(ct).ConfigureAwait(false);
        RouteSwitchReceipt? publishedReceipt = null;
        try
        {
            RouteSwitchReceipt? prior;
            lock (_gate)
            {
                // Rejected requests are returned as Held copies and never stored, so they do not
                // count toward the limit.
                if (requested.TurnId != TurnId || _closed)
                    return requested with
                    {
                        Status = RouteSwitchStatus.Held,
                        Reason = "That run has ended."
                    };
                // A repeated request ID with the same lane, provider and model returns the stored
                // receipt in whatever state it now has, which makes retries idempotent.
                if (_receipts.Find(r => r.RequestId == requested.RequestId) is { } existing)
                    return existing.LaneName == requested.LaneName &&
                        existing.Provider == requested.Provider &&
                        existing.Model == requested.Model
                        ? existing
                        : requested with
                        {
                            Status = RouteSwitchStatus.Held,
                            Reason = "That switch ID already names another target."
                        };
                // The limit counts every stored receipt, including superseded and held ones, so
                // the 65th distinct request is refused.
                if (_receipts.Count >= 64)
                    return requested with
                    {
                        Status = RouteSwitchStatus.Held,
                        Reason = "This run reached its switch limit."
                    };

                // Captured before supersession so a failed save can restore the target that was
                // published; a queued receipt whose own save is still pending is not captured.
                prior = _receipts.LastOrDefault(r =>
                    r.Status == RouteSwitchStatus.Queued && r.RequestId == _published);
                for (var i = 0; i < _receipts.Count; i++)
                    if (_receipts[i].Status == RouteSwitchStatus.Queued)
                        _receipts[i] = _receipts[i] with
                        {
                            Status = RouteSwitchStatus.Superseded,
                            Reason = "A newer choice replaced this switch."
                        };

                // For example, with A queued and published, queuing B leaves A Superseded, B
                // Queued and nothing published until the save below succeeds.
                _published = null;
                _receipts.Add(requested with { Status = RouteSwitchStatus.Queued, Reason = null });
            }
            try
            {
                await _persist().ConfigureAwait(false);
            }
            catch
            {
                // Continuing the example, B becomes Held and, unless the switch closed meanwhile,
                // A returns from Superseded to Queued and is published again; the exception still
                // reaches the caller.
                lock (_gate)
                {
                    Change(requested.RequestId, RouteSwitchStatus.Queued,
                        RouteSwitchStatus.Held, "The switch could not be saved.");
                    if (!_closed && prior is not null && Change(prior.RequestId,
                        RouteSwitchStatus.Superseded, RouteSwitchStatus.Queued, null))
                        _published = prior.RequestId;
                }
                throw;
            }
            lock (_gate)
            {
                _published = requested.RequestId;
                // Looked up again because Close may have changed the new receipt's state during
                // the save.
                publishedReceipt = _receipts.Find(r => r.RequestId == requested.RequestId);
            }
        }
        finally
        {
            _writers.Release();
        }
        // Invoked after the semaphore is released, so a callback that queues again does not block
        // on it.
        _onPublished?.Invoke();
        return publishedReceipt!;
    }

    /// <summary>Moves one receipt from one state to another and saves the change.</summary>
    public async Task<bool> ChangeAsync(
        string id,
        RouteSwitchStatus from,
        RouteSwitchStatus to,
        string? reason = null)
    {
        // A closed switch, or a receipt not in the expected state, returns false without saving.
        lock (_gate)
            if (_closed || !Change(id, from, to, reason)) return false;
        try
        {
            await _persist().ConfigureAwait(false);
        }
        catch
        {
            // The in-memory transition is not undone; the receipt moves from the target state to
            // Interrupted, and ReceiptWriteFailed stays set for the rest of the turn.
            lock (_gate)
            {
                _receiptWriteFailed = true;
                Change(id, to, RouteSwitchStatus.Interrupted,
                    "The route transition could not be saved. Review the turn before continuing.");
            }
            throw;
        }
        _onPublished?.Invoke();
        // True only if the receipt still holds the new state, since Close may have turned an
        // Applying receipt into Stopped or Abandoned during the save.
        lock (_gate) return !_closed && _receipts.Exists(r => r.RequestId == id && r.Status == to);
    }

    private bool Change(string id, RouteSwitchStatus from, RouteSwitchStatus to, string? reason)
    {
        // Matches the first receipt with this ID in the given state; every caller holds _gate.
        var index = _receipts.FindIndex(r => r.RequestId == id && r.Status == from);
        if (index < 0) return false;
        _receipts[index] = _receipts[index] with { Status = to, Reason = reason };
        return true;
    }

    /// <summary>Prevents old boundaries from changing history and makes abandoned switches explicit.</summary>
    public void Close(bool stopped)
    {
        lock (_gate)
        {
            // Repeated calls keep the flag set; nothing is saved here, and later ChangeAsync calls
            // return false.
            _closed = true;
            for (var i = 0; i < _receipts.Count; i++)
                if (_receipts[i].Status is RouteSwitchStatus.Queued or RouteSwitchStatus.Applying)
                    _receipts[i] = _receipts[i] with
                    {
                        Status = stopped ? RouteSwitchStatus.Stopped : RouteSwitchStatus.Abandoned,
                        Reason = stopped
                            ? "The run was stopped."
                            : "The run ended before the switch was confirmed."
                    };
        }
    }
}
