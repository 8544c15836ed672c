namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Request sizes are estimated at 3 characters per token. The trigger starts compaction early, and
/// the hard limit marks a request too large to send as estimated.
/// </summary>
internal readonly record struct ContextWindowBudget(
    int WindowTokens,
    double TriggerTokens,
    int HardLimitTokens)
{
    private const double EstimateHeadroomFraction = 0.05;

    /// <summary>
    /// Worked example: a 100000-token window, reserve cap 0.3, output 8000, reasoning 4000, tool
    /// results 6000 and trigger 0.8 gives fractionCap 30000, trigger 80000 - 18000 = 62000 and hard
    /// limit 100000 - 12000 - 5000 = 83000.
    /// </summary>
    public static ContextWindowBudget For(
        int windowTokens,
        WorkingContextCompactionOptions options)
    {
        // Reserves never take more than 90% of the window, whatever the options say. Negative
        // reserve options count as zero.
        int fractionCap = (int)Math.Floor(windowTokens *
            Math.Clamp(options.MaximumReserveFraction, 0, 0.9));
        int hardReserve = Math.Max(0, options.OutputReserveTokens) +
            Math.Max(0, options.ReasoningReserveTokens);
        int triggerReserve = hardReserve +
            Math.Max(0, options.ToolResultReserveTokens);
        double trigger = windowTokens *
            Math.Clamp(options.TriggerFraction, .1, .99) -
            Math.Min(triggerReserve, fractionCap);
        // A further 5% is held back, rounded up, because the character-based estimate is only
        // approximate.
        int hardLimit = windowTokens - Math.Min(hardReserve, fractionCap) -
            (int)Math.Ceiling(windowTokens * EstimateHeadroomFraction);
        return new(windowTokens, trigger, hardLimit);
    }

    /// <summary>
    /// A budget for a route that limits the request by bytes: the byte limit, at the same
    /// 3-characters-per-token estimate, caps the window, and a known token window narrows it
    /// further. 300000 bytes and a 128000-token window give For(100000, options).
    /// </summary>
    public static ContextWindowBudget ForInputByteLimit(
        int maximumInputBytes,
        WorkingContextCompactionOptions options,
        int? windowTokens = null)
    {
        int byteWindow = Math.Max(1, maximumInputBytes / 3);
        return For(windowTokens is > 0 ? Math.Min(windowTokens.Value, byteWindow) : byteWindow, options);
    }

    /// <summary>
    /// Rounds up, so 10 characters estimate as 4 tokens and any non-empty text costs at least one.
    /// </summary>
    public static int EstimateTokens(int characters) =>
        (int)Math.Ceiling(characters / 3d);
    /// <summary>
    /// The hard-limit check is also needed here. With high trigger fractions and small reserves the
    /// trigger can exceed the hard limit, for example 0.99w against 0.95w.
    /// </summary>
    public bool UnderPressure(int requestCharacters) =>
        EstimateTokens(requestCharacters) > TriggerTokens ||
        ExceedsHardLimit(requestCharacters);
    public bool ExceedsHardLimit(int requestCharacters) =>
        EstimateTokens(requestCharacters) > HardLimitTokens;
    /// <summary>
    /// Converts the limit back to characters with the same 3-per-token ratio, so 83000 tokens
    /// allows 249000 characters. Returns zero when the request is within the limit.
    /// </summary>
    public int CharactersOverHardLimit(int requestCharacters) =>
        Math.Max(0, requestCharacters - HardLimitTokens * 3);
}
