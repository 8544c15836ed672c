/*
 * Declares the enums and contracts for goal messaging. Worker-side sinks, readers and the
 * authority check each carry an expected lease token. A mailbox serves one instance, and a client
 * reaches mailboxes by instance id. Result and report ledgers write under a conversation and lease
 * token, and read back by offset and page size.
 */
namespace SydeTor.Agent.Communication;

public enum GoalResultKind { Post, Message, Email, Submission, Commit, Release, Document, Other }
public enum GoalResultState { Done, Pending, Verified, Failed, Withdrawn }
public enum GoalMessageKind { Idea, Question, Correction, Answer }
public enum GoalDeliveryState { Received, Presenting, Delivered, Read, Incorporated, Replied, Uncertain }
public enum GoalReplyOrigin { Agent, HostStatus }

public interface IGoalWorkerDeliverySink
{
    /// <summary>
    /// Same shape as IGoalMailbox.BeginDeliveryAsync plus expectedLeaseToken, with the same
    /// 16000-character default cap.
    /// </summary>
    Task<GoalDelivery> BeginDeliveryForWorkerAsync(Guid goalId, string conversationId, string workerId, string expectedLeaseToken, int maxCharacters = 16000, CancellationToken ct = default);
}

public interface IGoalWorkerHeldInputReader
{
    /// <summary>
    /// Uses the same lease token and 16000-character default as worker delivery.
    /// </summary>
    Task<GoalHeldInputBatch> GetHeldInputAsync(Guid goalId, string conversationId, string expectedLeaseToken, int maxCharacters = 16000, CancellationToken ct = default);
}

public interface IGoalWorkerReplySink
{
    /// <summary>
    /// Mirrors IGoalMailbox.ReplyAsync but requires the worker's expected lease token.
    /// </summary>
    Task<GoalReply> ReplyForWorkerAsync(Guid goalId, string conversationId, string deliveryId, string messageId, string text, GoalDeliveryState disposition, string expectedLeaseToken, CancellationToken ct = default);
}

public interface IGoalWorkerAuthority
{
    Task<bool> ToolsWithheldAsync(Guid goalId, string conversationId, string expectedLeaseToken, CancellationToken ct = default);
}

public interface IGoalMailbox
{
    Task<GoalMailboxIdentity> GetIdentityAsync(CancellationToken ct = default);
    Task<IReadOnlyList<GoalContact>> ListAsync(CancellationToken ct = default);
    Task<GoalContact> RenameAsync(Guid goalId, string name, string handle, long expectedRevision, CancellationToken ct = default);
    /// <summary>
    /// By default reads from sequence 0, up to 200 messages.
    /// </summary>
    Task<GoalMessageThread> ReadAsync(Guid goalId, long afterSequence = 0, int take = 200, CancellationToken ct = default);
    Task<GoalInboxMessage> SendAsync(Guid goalId, GoalMessageCommand message, CancellationToken ct = default);
    Task<GoalDelivery> BeginDeliveryAsync(Guid goalId, string conversationId, string workerId, int maxCharacters = 16000, CancellationToken ct = default);
    Task RecordDeliveryAsync(string deliveryId, GoalDeliveryState state, string? detail = null, CancellationToken ct = default);
    Task<GoalReply> ReplyAsync(Guid goalId, string conversationId, string deliveryId, string messageId, string text, GoalDeliveryState disposition, CancellationToken ct = default);
}
/// <summary>
/// Covers discovery, listing, renaming, reading and sending, each addressed by instanceId. It has
/// no delivery or reply calls.
/// </summary>
public interface IGoalMailboxClient
{
    Task<GoalMailboxIdentity> DiscoverAsync(CancellationToken ct = default);
    Task<IReadOnlyList<GoalContact>> ListAsync(string instanceId, CancellationToken ct = default);
    Task<GoalContact> RenameAsync(string instanceId, Guid goalId, string name, string handle, long expectedRevision, CancellationToken ct = default);
    Task<GoalMessageThread> ReadAsync(string instanceId, Guid goalId, long afterSequence = 0, int take = 200, CancellationToken ct = default);
    Task<GoalInboxMessage> SendAsync(string instanceId, Guid goalId, GoalMessageCommand message, CancellationToken ct = default);
}
public interface IGoalResultLedger
{
    Task<GoalResult> RecordAsync(
        Guid goalId,
        string conversationId,
        string leaseToken,
        GoalResultDraft draft,
        CancellationToken ct = default);

    /// <summary>
    /// Results default to pages of 50 starting at offset 0.
    /// </summary>
    Task<GoalResultPage> ListAsync(
        Guid goalId,
        int offset = 0,
        int take = 50,
        CancellationToken ct = default);
}

public interface IGoalReportLedger
{
    Task<GoalReport> RecordAsync(
        Guid goalId,
        string conversationId,
        string leaseToken,
        GoalReportDraft draft,
        CancellationToken ct = default);

    /// <summary>
    /// Reports default to smaller pages of 30.
    /// </summary>
    Task<GoalReportPage> ListAsync(
        Guid goalId,
        int offset = 0,
        int take = 30,
        CancellationToken ct = default);
}
