namespace SydeTor.Services.Adapters;

/// <summary>
/// The orchestrator observes this after dispatch. A leaf handler reports its own checkpoint;
/// a child service may report through the same object so the parent still keeps one execution.
/// Timestamps are the only authoritative liveness state. Progress percent is
/// deliberately omitted: item count is the only faithful denominator the handler actually knows.
/// </summary>
public sealed class ServiceExecutionProgress
{
    private long _completed;
    /// <summary>
    /// -1 stands for an unknown total, because Interlocked works on long and cannot hold a null.
    /// </summary>
    private long _total = -1;
    private string? _message;
    private long _lastProgressTicks = DateTime.UtcNow.Ticks;

    public DateTime LastProgressUtc => new(Interlocked.Read(ref _lastProgressTicks), DateTimeKind.Utc);
    public long Completed => Interlocked.Read(ref _completed);
    public long? Total
    {
        get { var value = Interlocked.Read(ref _total); return value >= 0 ? value : null; }
    }
    public string? Message => Volatile.Read(ref _message);

    public void Report(long completed, long? total = null, string? message = null)
    {
        // Each field is written atomically, but together they are not: a reader may see the new
        // count with the old message.
        Interlocked.Exchange(ref _completed, completed);
        Interlocked.Exchange(ref _total, total ?? -1);
        Volatile.Write(ref _message, Bound(message));
        Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Refreshes liveness and the message without touching the counts.
    /// </summary>
    internal void Observe(string? message)
    {
        Volatile.Write(ref _message, Bound(message));
        Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
    }

    internal string Describe()
    {
        var count = Total is { } total ? $"{Completed}/{total}" : Completed.ToString();
        return string.IsNullOrWhiteSpace(Message) ? count : $"{count} — {Message}";
    }

    private static string? Bound(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // Messages are capped at 240 characters after trimming; blank becomes null.
        return trimmed.Length <= 240 ? trimmed : trimmed[..240];
    }
}
