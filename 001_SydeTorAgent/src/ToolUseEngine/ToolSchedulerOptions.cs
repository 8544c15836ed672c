/*
 * Holds the tool scheduler's limits and turns them into shared capacity. ToolSchedulerOptions
 * supplies defaults, and Validate enforces the allowed ranges. ToolSchedulerCapacity validates the
 * options, then creates one semaphore sized to the queue limit and one sized to the concurrency
 * limit.
 */
namespace SydeTor.Agent.ToolUseEngine;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Skills;
using SydeTor.Skills;

public sealed record ToolSchedulerOptions
{
    public bool EnableNativeAsync { get; init; } = true;
    public int MaxConcurrency { get; init; } = 4;
    public int MaxQueuedCalls { get; init; } = 64;
    public TimeSpan JournalRetention { get; init; } = TimeSpan.FromDays(30);

    public void Validate()
    {
        // For example, concurrency 4 with a queue of 64 passes. Concurrency 8 with a queue of 4
        // throws, because the queue must hold at least as many calls as can run at once.
        if (MaxConcurrency is < 1 or > 32 || MaxQueuedCalls < MaxConcurrency || MaxQueuedCalls > 1024)
            throw new ArgumentException("Tool scheduler requires concurrency 1..32 and queue capacity between concurrency and 1024.");
        // Retention below one day throws; there is no upper bound.
        if (JournalRetention < TimeSpan.FromDays(1)) throw new ArgumentException("Tool journal retention must be at least one day.");
    }
}

public sealed class ToolSchedulerCapacity
{
    internal SemaphoreSlim Queue { get; }
    internal SemaphoreSlim Workers { get; }
    public ToolSchedulerCapacity(ToolSchedulerOptions options)
    {
        // Validate runs first, so invalid options throw before any semaphore is created.
        options.Validate(); Queue = new SemaphoreSlim(options.MaxQueuedCalls); Workers = new SemaphoreSlim(options.MaxConcurrency);
    }
}
