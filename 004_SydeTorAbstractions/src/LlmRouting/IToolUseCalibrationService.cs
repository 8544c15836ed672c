namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Orchestrates running the tool-use test suite against a specific
/// (provider, model) pair and caching the scorecard for reuse.
/// </summary>
public interface IToolUseCalibrationService
{
    /// <summary>
    /// Runs a full calibration unless <paramref name="request"/>.ForceRecalibrate
    /// is false AND a fresh cache entry exists for the same
    /// (provider, model) pair — in which case returns the cached
    /// scorecard without re-running the validator.
    /// </summary>
    Task<ToolUseCalibrationResult> CalibrateAsync(
        ToolUseCalibrationRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Same lookup as <see cref="CalibrateAsync"/> when cache is
    /// populated, but returns null instead of running the suite on
    /// a cache miss. Useful for UI badges that want to display
    /// calibration state without kicking off a calibration every render.
    /// </summary>
    Task<ToolUseCalibrationResult?> TryGetCachedAsync(
        ToolUseCalibrationRequest request,
        CancellationToken ct = default);
}
