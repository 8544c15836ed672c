/*
 * Holds the retention settings for receipts, with their defaults, and a digest record that keeps a
 * hash, a byte length, an excerpt size and a compaction time.
 */
namespace SydeTor.Agent.Continual;

public sealed record ContinualReceiptRetentionOptions
{
    public TimeSpan ClosedAttemptAge { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan TerminalGoalAge { get; set; } = TimeSpan.FromDays(7);
    public int MinimumTextLength { get; set; } = 1024;
    public int ExcerptBytes { get; set; } = 1024;

    /// <summary>
    /// Only negative values are rejected, so zero passes for every option, including a zero age and
    /// a zero excerpt size.
    /// </summary>
    public void Validate()
    {
        if (ClosedAttemptAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ClosedAttemptAge));
        if (TerminalGoalAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(TerminalGoalAge));
        if (MinimumTextLength < 0) throw new ArgumentOutOfRangeException(nameof(MinimumTextLength));
        if (ExcerptBytes < 0) throw new ArgumentOutOfRangeException(nameof(ExcerptBytes));
    }
}

public sealed record ContinualReceiptTextDigest(
    string Sha256,
    int ByteLength,
    int ExcerptBytes,
    DateTimeOffset CompactedAtUtc);
