using System.Text.Json.Serialization;
using SydeTor.Agent.BusinessDispatch;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// A mail attachment as carried by the marketing pipeline: the media manifest plus the raw bytes.
/// </summary>
public sealed record InquiryMailAttachment(
    BusinessMessageMedia Manifest,
    byte[] Bytes);

/// <summary>
/// A composed initial inquiry in wire-neutral form: recipient, subject, body text, message
/// identifiers and any attachments. Attachments are omitted from JSON when absent, and the HTML
/// flag when it is false.
/// </summary>
public sealed record InquiryMailEnvelope(
    string Recipient,
    string Subject,
    string Body,
    string MessageId,
    string InReplyTo,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<InquiryMailAttachment>? Attachments = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool HtmlBody = false);
