using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AgentAbstractions.ToolUseEngine;

#nullable enable

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
///     Creates a durable scheduler outside a profile's mutable conversation
///     state.
/// </summary>
public sealed class FileToolSchedulerFactory
    : IToolSchedulerFactory
{
    public FileToolSchedulerFactory(
        Func<AgentSession, string> directoryFor,
        IToolJournalProtector protector,
        ToolSchedulerOptions? options = null )
    {
        _directoryFor = directoryFor;
        _protector = protector;
        _options = options ?? new ToolSchedulerOptions();
        // Capacity is shared by every scheduler this factory creates, so the limits apply across
        // sessions rather than per session.
        _capacity = new ToolSchedulerCapacity(
            options ?? new ToolSchedulerOptions() );
    }

    public bool NativeAsyncEnabled => _options.EnableNativeAsync;

    public DurableToolScheduler Create(
        AgentSession session )
    {
        var directory = _directoryFor( session );
        Directory.CreateDirectory(directory);
        var store = new FileScheduledToolStore(
            directory,
            _protector );
        // Reclamation of old completed batches is background housekeeping.
        // It must never make a new command wait or turn bounded retained
        // evidence into admission failure. Sweep a directory at most daily.
        var fullDirectory = Path.GetFullPath( directory );
        var now = DateTimeOffset.UtcNow;
        // The check and the update are not atomic, so two concurrent calls can both start a sweep;
        // PruneAsync's host lease serializes them.
        if ( !LastSwept.TryGetValue( fullDirectory, out var last )
            || now - last >= SweepInterval )
        {
            // Stamped before the sweep runs, so a failed sweep waits a full day before retrying in
            // this process.
            LastSwept[fullDirectory] = now;
            // Fire-and-forget: Create never awaits the prune, and SweepAsync catches every
            // exception.
            _ = SweepAsync(
                store,
                now - _options.JournalRetention );
        }
        return new DurableToolScheduler(
            store,
            _options,
            ImmediateAdmission.Instance,
            capacity: _capacity );
    }

    private static readonly TimeSpan SweepInterval = TimeSpan.FromDays(1);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastSwept = new( StringComparer.OrdinalIgnoreCase );

    private static async Task SweepAsync(
        FileScheduledToolStore store,
        DateTimeOffset finishedBefore )
    {
        try
        {
            // Task.Run keeps the synchronous file scanning in the prune off the caller's thread.
            await Task.Run(
                    () => store.PruneAsync(
                        finishedBefore,
                        CancellationToken.None ) )
                .ConfigureAwait( false );
        }
        catch ( Exception )
        {
            // Best-effort; records remain authoritative and the next batch
            // or recovery scan tries again.
        }
    }

    /// <summary>
    ///     Plain chat/sub-agent tool batches are ordinary user/control-plane
    ///     work, not a mission. They run without the mission budget/cancel
    ///     gate. Mission batches choose MissionScheduledToolAdmission instead.
    /// </summary>
    private sealed class ImmediateAdmission
        : IScheduledToolAdmission
    {
        /// <summary>
        /// Stateless, so one shared instance and one no-op lease serve every call.
        /// </summary>
        public static readonly ImmediateAdmission Instance = new();

        private sealed class Lease
            : IAsyncDisposable
        {
            public static readonly Lease Instance = new();

            public ValueTask DisposeAsync()
            {
                return ValueTask.CompletedTask;
            }
        }

        public Task<IAsyncDisposable> AdmitAsync(
            ScheduledToolRecord call,
            CancellationToken ct )
        {
            return Task.FromResult<IAsyncDisposable>(
                Lease.Instance );
        }
    }

    private readonly Func<AgentSession, string>
        _directoryFor;

    private readonly IToolJournalProtector
        _protector;

    private readonly ToolSchedulerOptions
        _options;

    private readonly ToolSchedulerCapacity
        _capacity;
}
