namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Tracks the most recent (provider, model) pair per function type and
/// automatically suppresses the configured primary once a sliding window
/// of failures crosses the activation threshold. The router consults the
/// activation state per call: while a function is in fallback mode, the
/// configured primary is skipped and the fallback cascade runs first.
///
/// Why this exists: the most common operational failure mode of "save +
/// test" model routing is that a saved primary works for the user's
/// initial smoke test but starts failing later — typically because the
/// model is hitting provider daily/monthly quotas, or because the runner
/// hasn't been warmed up on the user's box. Every subsequent prompt then
/// pays a long timeout before the existing fallback cascade kicks in, and
/// the user sees "is this thing still alive?" hangs. With this tracker,
/// once the failure streak crosses the threshold the function flips into
/// fallback mode, where future prompts skip the primary entirely and go
/// straight to the fallback list — no per-prompt timeout cost.
///
/// RecordSuccess() tracks the most-recently-succeeded (provider, model)
/// per function so the UI can surface which route recovered. The
/// semantic that drives behavior is the failure-window-based fallback
/// flag; see RecordFailureAndCheckRevertAsync for the behavioral hook.
/// </summary>
public interface IKnownGoodConfigTracker
{
    /// <summary>
    /// Record a successful (provider, model) call for a function type.
    /// Clears any partial consecutive-failure count and exits fallback
    /// mode if active (next failure streak will start fresh).
    /// </summary>
    void RecordSuccess(string functionType, string provider, string model);

    /// <summary>
    /// Record a failure and advance the sliding consecutive-failure
    /// streak. Returns true when this failure pushed the function into
    /// fallback mode (the threshold was crossed) — callers can use this
    /// to log "function X entered fallback mode after N failures" exactly
    /// once at the transition. Subsequent failures while already in
    /// fallback mode also count toward the streak (for visibility) but
    /// return false.
    /// </summary>
    System.Threading.Tasks.Task<bool> RecordFailureAndCheckRevertAsync(string functionType, string provider, string model);

    /// <summary>
    /// Called when the function's saved config is replaced. Implementations
    /// should clear the consecutive-failure count and exit fallback mode
    /// if either changed —
    /// the old failure record is no longer evidence about the new config.
    /// </summary>
    void NotifyConfigChanged(string functionType, string newProvider, string newModel);
}
