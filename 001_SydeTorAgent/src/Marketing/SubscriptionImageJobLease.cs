/*
 * A job store hands out one lease per scope id. Through the lease, job records are read and
 * written against an expected revision, and each operation's generated image is stored and read
 * back.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Marketing;

public interface ISubscriptionImageJobStore
{
    Task<ISubscriptionImageJobLease> AcquireAsync(Guid scopeId, CancellationToken ct);
}

public interface ISubscriptionImageJobLease : IAsyncDisposable
{
    Task<IReadOnlyList<SubscriptionImageJobRecord>> ReadAsync(CancellationToken ct);

    /// <summary>
    /// expectedRevision ties a write to the revision the caller last read.
    /// </summary>
    Task WriteAsync(SubscriptionImageJobRecord record, long expectedRevision, CancellationToken ct);

    Task WriteOriginalAsync(Guid operationId, LlmGeneratedImage image, CancellationToken ct);

    Task<LlmGeneratedImage> ReadOriginalAsync(SubscriptionImageJobRecord record, CancellationToken ct);
}
