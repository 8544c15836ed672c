namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// Durable root-task accountability document, committed one close at a time
/// through the session store. Every guarantee of the cap lives here, not in a
/// per-process guard: charges read back from it, and the close decision is the
/// session store's revision check.
/// </summary>
public sealed class TaskModelBudgetAccount
{
    /// <summary>The task that owns and settles this account.</summary>
    public required string RootTaskId { get; init; }

    /// <summary>Optimistic-concurrency revision for atomic charge settlement.</summary>
    public long Revision { get; set; }

    /// <summary>
    /// Cleared when a ceiling is accounted.
    /// </summary>
    public Guid? LastSettingOperation { get; set; }

    /// <summary>Null means no finite budget limit is configured.</summary>
    public decimal? LimitUsd { get; set; }

    /// <summary>A prior admission or reconciliation that needs operator attention.</summary>
    public string? LastHold { get; set; }

    /// <summary>
    /// Every not-yet-authoritative physical call charge, settled or uncertain,
    /// keyed by its single attempt identity. <c>Dictionary</c> rather than
    /// <c>IDictionary</c> so the store's deep-copy helpers serialise it;
    /// interface properties would be skipped and erase the account.
    /// </summary>
    public Dictionary<Guid, TaskChargeEntry> Charges { get; init; } = [];

    /// <summary>
    /// Detached read-side projection: committed charges, currently held
    /// permits, the limit, and where to look when a charge is unproven.
    /// The host publishes its own capabilities and snapshot instant; this
    /// projection stays deterministic and transport-agnostic.
    /// </summary>
    public TaskModelBudgetView View(string taskId)
    {
        // Only Record sets Settled, and only with a non-null cost, so the null-forgiving reads
        // rely on that.
        var committed = Charges.Values.Where(c => c.State == TaskChargeState.Settled)
            .Sum(c => c.Usage!.CostUsd!.Value);
        // Held charges count at their full ceiling, not at any partial usage already reported.
        var held = Charges.Values.Where(c => c.State is TaskChargeState.Dispatched or TaskChargeState.Uncertain)
            .Sum(c => c.Charge.Quote.CeilingUsd);
        // Accounted ceilings are spent at full value. Example: settled 0.40 plus one accounted
        // 1.00 gives CommittedUsd 1.40.
        var accounted = Charges.Values.Where(c => c.State == TaskChargeState.AccountedCeiling)
            .Sum(c => c.Charge.Quote.CeilingUsd);
        // Outstanding uncertainty overrides LastHold in the message; at most 16 uncertain
        // liabilities are listed.
        return new(
            taskId, RootTaskId, Revision, LimitUsd, committed + accounted,
            held,
            HasUncertain
                ? "A provider charge needs reconciliation. Its reservation remains held."
                : LastHold)
        {
            ConservativelyAccountedUsd = committed + accounted + held,
            UncertainCharges = Charges.Values
                .Where(c => c.State == TaskChargeState.Uncertain && c.Charge.Quote.CeilingUsd > 0m)
                .Take(16)
                .Select(c => new TaskBudgetLiability(
                    c.Charge.Attempt, c.Charge.TaskId, c.Charge.Quote.Provider,
                    c.Charge.Quote.Model, c.Charge.Quote.Basis,
                    c.Charge.Quote.CeilingUsd, c.Usage?.Basis)).ToArray()
        };
    }

    /// <summary>
    /// Zero-ceiling uncertain charges cannot cost anything, so they neither block admission nor
    /// appear as liabilities.
    /// </summary>
    private bool HasUncertain =>
        Charges.Values.Any(c => c.State == TaskChargeState.Uncertain && c.Charge.Quote.CeilingUsd > 0m);

    /// <summary>
    /// Applies an exact root-owned change. A lowered cap is rejected while
    /// held or committed charges would be over it; clearing the cap is
    /// rejected while charges are still held.
    /// </summary>
    public void SetLimit(string taskId, string expectedRoot, long revision, decimal? limit)
    {
        // Only the root task, at the exact current revision, may change the cap; a stale revision
        // throws instead of overwriting.
        if (taskId != RootTaskId || expectedRoot != RootTaskId || revision != Revision)
            throw new InvalidOperationException("The root budget changed or is inherited. Reopen the root task to change it.");
        // Reuses the mission limit validation for the single USD cap; the other limits are passed
        // as null.
        new MissionBudgetLimits(limit, null, null, null, null, null, null).Validate();
        var current = View(taskId);
        // Example: committed 3 plus held 2 rejects any limit below 5. Clearing is refused while
        // anything is held, but allowed with committed spend only.
        if ((limit is { } requested && requested < current.CommittedUsd + current.HeldUsd)
            || (limit is null && current.HeldUsd > 0m))
            throw new InvalidOperationException("This change would remove funds that are already committed or held.");
        LimitUsd = limit;
        LastHold = null;
        // Bumping the revision makes callers holding the previous view fail their next change.
        Revision++;
    }

    /// <summary>Null when the call may dispatch; otherwise the blocking message.</summary>
    public string? CheckAdmission(string taskId, Guid attempt, TaskModelQuote quote)
    {
        // Every physical call needs its own non-empty attempt id, so a retry must take a fresh
        // one.
        if (attempt == Guid.Empty || Charges.ContainsKey(attempt))
            return "This physical attempt was already claimed or has no identity.";
        // A negative ceiling means unverified. Zero passes as a call that cannot charge.
        if (quote is null || quote.CeilingUsd < 0m)
            return "This route has no verified maximum provider charge.";
        // Zero-ceiling calls may still dispatch while a paid charge awaits reconciliation.
        if (quote.CeilingUsd > 0m && HasUncertain)
            return "A previous provider charge needs reconciliation before another paid call.";
        // The view is rebuilt on each check, so charges added since earlier checks are counted.
        // This only checks; it does not add the charge.
        if (quote.CeilingUsd > View(taskId).RemainingUsd)
            return "The maximum provider charge exceeds the remaining task budget.";
        return null;
    }

    /// <summary>
    /// Retires an uncertain provider execution by accounting its exact
    /// verified maximum against the same shared cap. Run under the session
    /// store's compare-and-swap close, so no parallel call can reach a capped
    /// provider while the permit is converted.
    /// </summary>
    public void AccountCeiling(string taskId, string expectedRoot, long revision, Guid attempt)
    {
        // Same root and revision guard as SetLimit.
        if (taskId != RootTaskId || expectedRoot != RootTaskId || revision != Revision)
            throw new InvalidOperationException("Refresh the root task before accounting for this provider charge.");
        // Only positive-ceiling uncertain charges qualify; a second call for the same attempt
        // throws.
        if (!Charges.TryGetValue(attempt, out var entry) ||
            entry.State != TaskChargeState.Uncertain || entry.Charge.Quote.CeilingUsd <= 0m)
            throw new InvalidOperationException("This provider charge is no longer awaiting reconciliation.");

        // The entry is replaced, not removed: its ceiling moves from held to committed, and late
        // usage can still be recorded.
        Charges[attempt] = entry with { State = TaskChargeState.AccountedCeiling };
        Revision++;
        LastHold = null;
        LastSettingOperation = null;
    }

    /// <summary>Converts the charge to recorded accounting, or leaves it held.</summary>
    public void Record(TaskModelCharge charge, TaskModelUsage? reported)
    {
        // The whole charge record must match by value, so the same attempt with a different quote
        // or task is rejected.
        if (!Charges.TryGetValue(charge.Attempt, out var entry) || entry.Charge != charge)
            throw new InvalidOperationException("The charge does not belong to this task budget.");
        // A cost-less report leaves an accounted ceiling as it is; a reported cost falls through
        // and settles it at that amount.
        if (entry.State == TaskChargeState.AccountedCeiling && reported?.CostUsd is null)
            return;
        if (entry.State == TaskChargeState.Settled)
        {
            // Identical repeated evidence is accepted; a report without cost on a settled charge
            // is ignored.
            if (reported?.CostUsd is not null && reported != entry.Usage)
                throw new InvalidOperationException("Conflicting provider charge evidence.");
            return;
        }
        if (entry.State == TaskChargeState.Unspent)
            throw new InvalidOperationException("This attempt was released before dispatch.");
        // A null cost is allowed and means uncertain; negative values are rejected.
        if (reported is not null && (reported.CostUsd < 0m || reported.InputTokens < 0 || reported.OutputTokens < 0))
            throw new InvalidOperationException("Invalid provider usage.");
        // A missing report keeps the earlier usage, and a cost-less report leaves the ceiling held
        // as Uncertain.
        Charges[charge.Attempt] = entry with
        {
            Usage = reported ?? entry.Usage,
            State = reported?.CostUsd is null ? TaskChargeState.Uncertain : TaskChargeState.Settled,
        };
        // Spend above the reviewed cap cannot be refunded retroactively, but
        // must not pass silently: record it for the operator.
        if (reported?.CostUsd > charge.Quote.CeilingUsd)
            LastHold = "The provider reported more than its reviewed ceiling. Inspect this charge.";
    }
}
