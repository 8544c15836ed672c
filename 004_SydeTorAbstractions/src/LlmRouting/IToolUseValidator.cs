namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Validation harness — runs the tool-use test suite against a
/// specific (provider, model) pair and produces a scorecard.
///
/// Callers use this to determine whether a given model is trustworthy for
/// tool-calling work. Decision on which models play is per-caller
/// — the interface just reports.
/// </summary>
public interface IToolUseValidator
{
    /// <summary>
    /// Run the full fixture suite. <paramref name="providerId"/> and
    /// <paramref name="modelId"/> are recorded verbatim in the scorecard
    /// for post-hoc auditing.
    /// </summary>
    Task<ToolUseCalibrationResult> RunAsync(
        string providerId,
        string modelId,
        CancellationToken ct = default);
}
