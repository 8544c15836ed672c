using System.Collections.Concurrent;
using System.Text.Json;

namespace SydeTor.HarnessLearning;

/// <summary>
/// The learning record of one host, kept as state.json under Root. Writes replace the file
/// atomically; an unreadable record fails closed instead of being reset.
/// </summary>
public sealed class FileHarnessLearningState
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly TimeProvider _time;

    public FileHarnessLearningState(string root, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
        _time = time ?? TimeProvider.System;
        // Created once here, so EnsureCurrentScope can tell a removed scope from a new one.
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    private string StatePath => Path.Combine(Root, "state.json");

    private SemaphoreSlim Gate => Locks.GetOrAdd(Root, _ => new SemaphoreSlim(1, 1));

    public async Task<HarnessLearningState> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(StatePath)) return new HarnessLearningState();
        await using var stream = File.OpenRead(StatePath);
        try
        {
            return await JsonSerializer.DeserializeAsync<HarnessLearningState>(stream, Json, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The learning record is empty.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The learning record is unreadable.");
        }
    }

    /// <summary>Reads, changes and writes the record under this root's lock.</summary>
    public async Task<HarnessLearningState> UpdateAsync(Func<HarnessLearningState, HarnessLearningState> change, CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureCurrentScope();
            var next = change(await ReadAsync(ct).ConfigureAwait(false)) with { UpdatedAt = _time.GetUtcNow() };
            var temporary = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(next, Json), ct).ConfigureAwait(false);
            File.Move(temporary, StatePath, overwrite: true);
            return next;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>A run that was still marked as started belongs to a process that ended; it is closed as interrupted.</summary>
    public async Task ReconcileInterruptedAsync(CancellationToken ct)
    {
        if ((await ReadAsync(ct).ConfigureAwait(false)).RunStartedAt is null) return;
        await UpdateAsync(s => s.RunStartedAt is null ? s : s with { RunStartedAt = null, WaitingReason = "interrupted" }, ct)
            .ConfigureAwait(false);
    }

    public async Task<bool> IsPausedAsync(CancellationToken ct) => (await ReadAsync(ct).ConfigureAwait(false)).Paused;

    /// <summary>Records why learning could not run; the schedule is left as it is.</summary>
    public Task RecordWaitingAsync(string reason, CancellationToken ct)
        => UpdateAsync(s => s with { WaitingReason = reason }, ct);

    /// <summary>Throws when this record's directory no longer exists, so nothing is written into a scope that was removed.</summary>
    public void EnsureCurrentScope()
    {
        if (!Directory.Exists(Root)) throw new OperationCanceledException("The learning scope changed.");
    }
}
