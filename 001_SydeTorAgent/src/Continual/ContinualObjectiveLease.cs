/*
 * Declares the storage contract for continual objectives and the lease record that a successful
 * claim returns. A worker finds objectives through the lookup methods and claims one with
 * TryClaimAsync against a version it expects. It then passes the lease token to the heartbeat,
 * receipt, progress and transition calls, each of which reports success as a bool. Two capability
 * flags and two operations have default bodies that report false.
 */
namespace SydeTor.Agent.Continual
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Returned by TryClaimAsync; its Token is the value that the other store methods take as
    /// leaseToken.
    /// </summary>
    public sealed record ContinualObjectiveLease(
        Guid ObjectiveId,
        string OwnerId,
        string Token,
        DateTimeOffset AcquiredAtUtc,
        DateTimeOffset ExpiresAtUtc,
        long ClaimedVersion);

    public interface IContinualObjectiveStore
    {
        Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(
            ContinualObjectiveStart start,
            DateTimeOffset nowUtc,
            CancellationToken ct = default);

        Task<ContinualObjectiveSnapshot?> GetAsync(
            Guid objectiveId,
            CancellationToken ct = default);

        Task<ContinualObjectiveSnapshot?> GetLatestForConversationAsync(
            string partitionKey,
            string conversationId,
            CancellationToken ct = default);

        Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(
            DateTimeOffset nowUtc,
            int take,
            CancellationToken ct = default);

        /// <summary>
        /// The nullable result allows for no lease being granted; expectedVersion ties the claim to
        /// a snapshot the caller has already read, such as one from GetDueAsync.
        /// </summary>
        Task<ContinualObjectiveLease?> TryClaimAsync(
            Guid objectiveId,
            long expectedVersion,
            string ownerId,
            DateTimeOffset nowUtc,
            DateTimeOffset leaseExpiresAtUtc,
            CancellationToken ct = default);

        Task<bool> HeartbeatAsync(
            Guid objectiveId,
            string leaseToken,
            DateTimeOffset nowUtc,
            DateTimeOffset leaseExpiresAtUtc,
            CancellationToken ct = default);

        Task<bool> UpsertReceiptAsync(
            Guid objectiveId,
            string leaseToken,
            ContinualToolReceipt receipt,
            CancellationToken ct = default);

        Task<bool> RecordProgressAsync(
            Guid objectiveId,
            string leaseToken,
            long sequence,
            string toolName,
            string status,
            DateTimeOffset atUtc,
            CancellationToken ct = default);

        Task<bool> ApplyTransitionAsync(
            Guid objectiveId,
            string leaseToken,
            ContinualObjectiveTransition transition,
            CancellationToken ct = default);

        /// <summary>
        /// Takes an expected version instead of a lease token, so a stop does not require holding
        /// the lease.
        /// </summary>
        Task<bool> TryStopAsync(
            Guid objectiveId,
            long expectedVersion,
            string reason,
            DateTimeOffset nowUtc,
            CancellationToken ct = default);

        /// <summary>
        /// Implementations that do not override these flags report both capabilities as absent.
        /// </summary>
        bool SupportsRetainedVerificationCandidates => false;

        bool SupportsRemainingWorkContinuation => false;

        /// <summary>
        /// The default body returns a completed task holding false without storing anything.
        /// </summary>
        Task<bool> SaveVerificationCandidateAsync(
            Guid id,
            string leaseToken,
            string output,
            DateTimeOffset atUtc,
            CancellationToken ct = default)
            => Task.FromResult(false);

        /// <summary>
        /// Like the method above, the default body returns false.
        /// </summary>
        Task<bool> CloseAbandonedReadOnlyReceiptAsync(
            Guid objectiveId,
            string leaseToken,
            int attempt,
            string toolCallId,
            DateTimeOffset nowUtc,
            CancellationToken ct = default)
            => Task.FromResult(false);
    }
}
