namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Stops optional local inference while the host is on battery. Callers keep
/// their pending cleanup or indexing intent and resume when external power
/// returns.
/// </summary>
public sealed class LocalInferenceBatteryPausedException : OperationCanceledException
{
    /// <summary>
    /// Derives from OperationCanceledException, so ordinary cancellation handling also catches this
    /// pause.
    /// </summary>
    public LocalInferenceBatteryPausedException()
        : base("Background local AI is paused while on battery. Pending work can resume when external power returns.")
    {
    }
}
