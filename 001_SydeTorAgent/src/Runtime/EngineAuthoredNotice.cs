namespace SydeTor.Agent.Runtime;

/// <summary>Classifies engine-invented user text without granting the model authority over its wording.</summary>
public static class EngineAuthoredNotice
{
    /// <summary>
    /// Create always yields text that IsEngineAuthored accepts: Create("retry", "x") gives
    /// "(Automatic retry: x)". Leading whitespace is ignored, but case is not.
    /// </summary>
    public const string Prefix = "(Automatic ";

    /// <summary>Returns false for null or for text that does not start with the engine prefix.</summary>
    public static bool IsEngineAuthored(string? text)
        => text is not null && text.TrimStart().AsSpan().StartsWith(Prefix.AsSpan(), StringComparison.Ordinal);

    /// <summary>Creates the machine-owned notice body; the kind must be a fixed runtime identifier.</summary>
    public static string Create(string kind, string body) =>
        $"{Prefix}{kind}: {body})";
}
