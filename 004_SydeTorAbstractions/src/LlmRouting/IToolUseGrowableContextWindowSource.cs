namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional launch-time budget capability for a tool-use provider whose serving
/// process can grow one loaded evaluation to a larger combined context. This
/// value is evidence of the growth ceiling only; it never authorizes unbounded
/// history replay or bypasses the caller's per-execution context compaction.
/// </summary>
public interface IToolUseGrowableContextWindowSource : IToolUseContextWindowSource
{
    /// <summary>
    /// Returns null when this provider does not identify a distinct runtime
    /// ceiling for the selected model; callers then use ordinary constructor or
    /// configured context-window limits unchanged.
    /// </summary>
    Task<int?> GetMaximumContextWindowTokensAsync(
        string model,
        CancellationToken ct = default);
}
