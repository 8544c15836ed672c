using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// One exclusive, revision-checked transaction for one business journal scope.
/// </summary>
public interface ISubscriptionImageJobLease : IAsyncDisposable
{
    Task<IReadOnlyList<SubscriptionImageJobRecord>> ReadAsync(CancellationToken ct);

    /// <summary>
    /// Atomically replaces the complete bounded history only when its last committed revision is
    /// unchanged. A concurrent writer therefore cannot be overwritten or invisibly duplicated.
    /// </summary>
    Task WriteAsync(SubscriptionImageJobRecord record, long expectedRevision, CancellationToken ct);

    /// <summary>
    /// Original image bytes are stored per operation id, outside the bounded record history.
    /// </summary>
    Task WriteOriginalAsync(Guid operationId, LlmGeneratedImage image, CancellationToken ct);
    /// <summary>
    /// Finds the original image through its record rather than by a separate id.
    /// </summary>
    Task<LlmGeneratedImage> ReadOriginalAsync(SubscriptionImageJobRecord record, CancellationToken ct);
}

public interface ISubscriptionImageJobStore
{
    /// <summary>
    /// One lease per scope. Disposing it, for example with await using, ends the exclusive
    /// transaction.
    /// </summary>
    Task<ISubscriptionImageJobLease> AcquireAsync(Guid scopeId, CancellationToken ct);
}
