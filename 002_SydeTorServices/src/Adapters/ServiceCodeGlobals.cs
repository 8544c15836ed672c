using SydeTor.Services.Scripting;

namespace SydeTor.Services.Adapters;

/// <summary>A service script's ambient surface: typed input plus governed web/file seams.</summary>
public sealed class ServiceCodeGlobals
{
    /// <summary>The invocation's typed input (same data the Input property receives).</summary>
    public Dictionary<string, object?> Input { get; init; } = new();
    /// <summary>Cooperative progress a long synchronization can leave for polling status.</summary>
    public ServiceExecutionProgress Progress { get; init; } = new();
    /// <summary>
    /// These are null when the host supplies no seam, so a script must check before use.
    /// </summary>
    public ScriptWeb? Web { get; init; }
    public ScriptFiles? Files { get; init; }
    /// <summary>
    /// A default token never signals cancellation.
    /// </summary>
    public CancellationToken Cancellation { get; init; }
}

/// <summary>
/// Thread-safe progress snapshot for fire-and-poll synchronization jobs. Sequence, message,
/// and total are published atomically enough for UI polling; callers cannot mutate the
/// previously returned snapshot after it is read.
/// </summary>
public sealed class ServiceExecutionProgress
{
    private long _completed;
    /// <summary>
    /// -1 marks an unknown total, which Total exposes as null.
    /// </summary>
    private long _total = -1;
    /// <summary>
    /// Set at construction, so LastProgressUtc has a value before the first report.
    /// </summary>
    private long _lastProgressTicks = DateTime.UtcNow.Ticks;
    private string? _message;

    public DateTime LastProgressUtc => new(Interlocked.Read(ref _lastProgressTicks), DateTimeKind.Utc);
    public long Completed => Interlocked.Read(ref _completed);
    public long? Total
    {
        get { var value = Interlocked.Read(ref _total); return value >= 0 ? value : null; }
    }
    public string? Message => Volatile.Read(ref _message);

    /// <summary>
    /// The fields are written one by one. A reader may pair a new count with the previous message,
    /// because only each value is atomic. A null total resets to unknown instead of keeping the old
    /// one.
    /// </summary>
    public void Report(long completed, long? total = null, string? message = null)
    {
        Interlocked.Exchange(ref _completed, completed);
        Interlocked.Exchange(ref _total, total ?? -1);
        Volatile.Write(ref _message, Bound(message));
        Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Refreshes the message and timestamp only. The counts keep their last reported values.
    /// </summary>
    internal void Observe(string? message)
    {
        Volatile.Write(ref _message, Bound(message));
        Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
    }

    internal string Describe()
    {
        // With Completed 3, Total 10 and Message "rows" this gives "3/10 — rows". Without a total
        // it gives "3 — rows".
        var count = Total is { } total ? $"{Completed}/{total}" : Completed.ToString();
        return string.IsNullOrWhiteSpace(Message) ? count : $"{count} — {Message}";
    }

    /// <summary>
    /// Trims the text, turns a blank into null and keeps at most the first 240 characters.
    /// </summary>
    private static string? Bound(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized)) return null;
        return normalized.Length <= 240 ? normalized : normalized[..240];
    }
}
