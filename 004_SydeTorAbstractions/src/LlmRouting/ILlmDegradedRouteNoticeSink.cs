namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Turn-scoped, single-slot collector for <see cref="LlmDegradedRouteNotice"/>.
/// Functionally an out-parameter for fallback provenance that must survive
/// the streaming orchestration path, which fans out across nested calls
/// (runtime preparation, retry, prompt fallback).
///
/// Contract:
///   * Every call site that diverts from the requested route (routing switch
///     OR runtime substitution) calls <see cref="Record"/> with the turn id.
///   * The handler calls <see cref="Clear"/> at the START of every
///     streaming attempt for a turn id. Record after Clear
///     is the only path that survives.
///   * The handler calls <see cref="Take"/> ONCE at terminal persist time
///     and stamps the returned value on the turn row.
///
/// Cross-process / cross-restart safety:
///   - In-memory only. A process restart mid-streaming drops the record.
///     Adopters needing durability across restart wrap their own
///     implementation around this interface.
/// </summary>
public interface ILlmDegradedRouteNoticeSink
{
    /// <summary>
    /// Record a notice for the supplied turn id. Overwrites any prior
    /// notice for the same id, with this carve-out: a runtime-unavailable
    /// notice is NOT overwritten by an orchestration-availability notice
    /// for the same id, because the runtime substitution is the root cause.
    /// Implementations MUST NOT throw from <see cref="Record"/> — the
    /// caller is in the diagnostic path and a failure there would cascade
    /// into a real turn failure.
    /// </summary>
    void Record(string turnId, LlmDegradedRouteNotice notice);

    /// <summary>
    /// Clear the slot for a fresh streaming attempt. The clear MUST run
    /// before any code can record for the new attempt, otherwise a stale
    /// prior-attempt record leaks through. No-op if the id has no record.
    /// </summary>
    void Clear(string turnId);

    /// <summary>
    /// Return the most recent notice for the supplied turn id, or
    /// <c>null</c> if none was recorded. Called once at terminal
    /// persist time by the consumer.
    /// </summary>
    LlmDegradedRouteNotice? Take(string turnId);
}
