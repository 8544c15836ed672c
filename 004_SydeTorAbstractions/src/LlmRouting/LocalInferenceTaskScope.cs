namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Ambient marker for a user turn whose only executable model authority is a
/// verified local inference server. Auxiliary model calls made inside the
/// marker fail closed when they have no verified local route.
/// </summary>
public static class LocalInferenceTaskScope
{
    public const string HoldReason = "Local inference only requires an installed tool-capable model on a verified local inference server.";

    /// <summary>
    /// Flows into async work started after Enter.
    /// </summary>
    private static readonly AsyncLocal<bool> Restricted = new();

    public static bool Required => Restricted.Value;

    /// <summary>
    /// Null when not required or already restricted, so only the outermost Enter resets the flag on
    /// dispose.
    /// </summary>
    public static IDisposable? Enter(bool required)
    {
        if (!required || Required)
        {
            return null;
        }

        Restricted.Value = true;
        return new Restore();
    }

    /// <summary>
    /// Outside the scope a null route passes.
    /// </summary>
    public static void RequireBoundCall(LocalInferenceRoute? route)
    {
        if (Required && route is null)
        {
            throw new InvalidOperationException(
                "This auxiliary model call has no verified local inference destination.");
        }
    }

    private sealed class Restore : IDisposable
    {
        public void Dispose() => LocalInferenceTaskScope.Restricted.Value = false;
    }
}
