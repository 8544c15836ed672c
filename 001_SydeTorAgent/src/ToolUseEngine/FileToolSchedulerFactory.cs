/*
 * Builds one durable tool scheduler per agent session, backed by a file journal store in a
 * directory that the supplied function picks for that session. When a scheduler is created, the
 * factory may also start a background prune of finished journals older than the retention window,
 * at most once per interval for each directory. Every scheduler admits calls at once with a no-op
 * lease, and all schedulers from one factory share one capacity object.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class FileToolSchedulerFactory(
    Func<AgentSession, string> directoryFor,
    IToolJournalProtector protector,
    ToolSchedulerOptions? options = null)
    : IToolSchedulerFactory
{
    static readonly TimeSpan SweepInterval = TimeSpan.FromDays(1);
    /// <summary>
    /// This map is static, so every factory instance in the process shares it; keys are full paths
    /// compared case-insensitively, so differently cased spellings of one directory count once.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTimeOffset> LastSwept = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolSchedulerOptions _options = options ?? new();
    private readonly ToolSchedulerCapacity _capacity = new(options ?? new());
    public bool NativeAsyncEnabled => _options.EnableNativeAsync;

    public DurableToolScheduler Create(AgentSession session)
    {
        var directory = directoryFor(session);
        Directory.CreateDirectory(directory);
        var userInitiated = session.TurnContext?.CommunicationScopeUserInitiated == true;
        var store = new FileScheduledToolStore(directory, protector, userInitiated: userInitiated);
        var key = Path.GetFullPath(directory);
        var now = DateTimeOffset.UtcNow;
        // A directory is swept the first time it is seen, and again only after a full day; for
        // example, a directory last swept 23 hours ago is skipped, and one swept 24 hours ago is
        // pruned again.
        if (!LastSwept.TryGetValue(key, out var last) || now - last >= SweepInterval)
        {
            // The time is recorded before the sweep runs, so a sweep that fails is not retried
            // until the next interval.
            LastSwept[key] = now;
            // The task is started and not awaited, so Create returns without waiting; the sweep
            // gets its own store with userInitiated false, whatever the session says.
            _ = SweepAsync(
                new FileScheduledToolStore(directory, protector, userInitiated: false),
                now - _options.JournalRetention);
        }

        return new DurableToolScheduler(
            store,
            _options,
            ImmediateAdmission.Instance,
            capacity: _capacity);
    }

    private static async Task SweepAsync(FileScheduledToolStore store, DateTimeOffset finishedBefore)
    {
        try
        {
            // Task.Run moves the prune off the caller's thread, and any failure is swallowed in
            // the catch below.
            await Task.Run(() => store.PruneAsync(finishedBefore, CancellationToken.None)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cleanup must not disturb the agent.
        }
    }

    private sealed class ImmediateAdmission : IScheduledToolAdmission
    {
        public static readonly ImmediateAdmission Instance = new();
        public Task<IAsyncDisposable> AdmitAsync(
            ScheduledToolRecord call,
            CancellationToken ct) =>
            Task.FromResult<IAsyncDisposable>(Lease.Instance);

        private sealed class Lease : IAsyncDisposable
        {
            public static readonly Lease Instance = new();
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
