namespace SydeTor.Services.Email;

/// <summary>Metadata captured from a successful provider send.</summary>
public sealed record AgentMailSendReceipt(string MessageId, string ThreadId);

/// <summary>Binary attachment sent with an AgentMail message.</summary>
public sealed record AgentMailAttachment(
    string FileName,
    string ContentType,
    string Disposition,
    string? ContentId,
    byte[] Bytes);

/// <summary>Minimal outbound message representation independent of provider DTOs.</summary>
public sealed record AgentMailMessageSend(
    string Recipient,
    string Subject,
    string Body,
    bool Html,
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlyList<AgentMailAttachment>? Attachments = null);

/// <summary>Provider-neutral view of an inbound AgentMail message.</summary>
public sealed record AgentMailMessage(
    string InboxId,
    string MessageId,
    string? ThreadId,
    string? From,
    IReadOnlyList<string> To,
    string? Subject,
    string? Text,
    string? Html,
    IReadOnlyDictionary<string, string> Headers,
    string? InReplyTo,
    IReadOnlyList<string> References,
    int AttachmentCount);

/// <summary>Message page returned by provider listing operations.</summary>
public sealed record AgentMailMessagePage(
    IReadOnlyList<AgentMailMessage> Messages,
    bool HasMore);

/// <summary>
/// Focused AgentMail client abstraction. Implementations expose narrow capabilities only —
/// no wallet, pod, domain, hire, dispute, or organization methods.
/// </summary>
public interface IAgentMailClient
{
    /// <summary>Creates a managed inbox using a management API key.</summary>
    Task<AgentMailInbox> CreateInboxAsync(
        string managementKey,
        AgentMailAddress address,
        string displayName,
        CancellationToken ct);

    /// <summary>Creates a restricted mailbox API key bound to a single inbox.</summary>
    Task<AgentMailMailboxKey> CreateMailboxKeyAsync(
        string managementKey,
        string inboxId,
        string name,
        CancellationToken ct);

    /// <summary>Gets an inbox with a restricted mailbox key.</summary>
    Task<AgentMailInbox> GetInboxAsync(string mailboxKey, string inboxId, CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Sends a message using a restricted mailbox key.</summary>
    Task<AgentMailSendReceipt> SendMessageAsync(
        string mailboxKey,
        string inboxId,
        AgentMailMessageSend message,
        string idempotencyKey,
        CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Replies to an existing message using a restricted mailbox key.</summary>
    Task<AgentMailSendReceipt> ReplyAsync(
        string mailboxKey,
        string inboxId,
        string messageId,
        AgentMailMessageSend message,
        string idempotencyKey,
        CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Gets one message using a restricted mailbox key.</summary>
    Task<AgentMailMessage> GetMessageAsync(
        string mailboxKey,
        string inboxId,
        string messageId,
        CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Lists sent messages after <paramref name="afterUtc"/>.</summary>
    Task<AgentMailMessagePage> ListSentMessagesAsync(
        string mailboxKey,
        string inboxId,
        DateTime afterUtc,
        CancellationToken ct) =>
        throw new NotSupportedException();
}
