/*
 * Runs requests in their given order, letting consecutive read-only requests overlap up to a
 * concurrency limit while each write waits for all earlier reads and then runs alone.
 */
namespace SydeTor.Mcp.OAuth;

/// <summary>Executes adjacent read operations concurrently and preserves ordering at writes.</summary>
public static class RemoteReadBatchRunner
{
    public static async Task RunAsync<T>(
        IEnumerable<T> requests,
        Func<T, bool> isReadOnly,
        Func<T, CancellationToken, Task> execute,
        CancellationToken ct,
        int concurrency = 4)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(concurrency, 1);
        using var slots = new SemaphoreSlim(concurrency);
        List<Task> reads = [];
        try
        {
            foreach (var request in requests)
            {
                ct.ThrowIfCancellationRequested();
                if (!isReadOnly(request))
                {
                    // Example: read, read, write, read runs the first two reads together, waits
                    // for both, runs the write, then starts the last read.
                    await Task.WhenAll(reads);
                    reads.Clear();
                    await execute(request, ct);
                    continue;
                }
                reads.Add(Task.Run(async () =>
                {
                    await slots.WaitAsync(ct);
                    try { await execute(request, ct); }
                    finally { slots.Release(); }
                }, ct));
            }
        }
        finally
        {
            // Reads already started are awaited even when cancellation or a failing write ends the
            // loop early.
            await Task.WhenAll(reads);
        }
    }
}
