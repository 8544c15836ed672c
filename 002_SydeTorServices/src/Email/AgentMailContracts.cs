/*
 * Wraps an HTTP mail API. It validates mailbox addresses, creates inboxes and per-inbox keys with
 * a management key, and sends, replies to, reads and lists messages with a mailbox key. Mailbox
 * calls go through MessageRequestAsync, which adds an optional Idempotency-Key, caps the request
 * at 6,000,000 bytes and streams the response with a 2,000,000-byte cap; setup calls go through
 * PostAsync, which caps the response at 64 KiB. Both helpers turn transport and JSON failures into
 * AgentMailException, and each response is checked against the requested inbox, message or
 * permissions before it is returned. The intended order is CreateInboxAsync for an inbox id, then
 * CreateMailboxKeyAsync for the key the mailbox methods use.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SydeTor.Services.Email;

/// <summary>
/// Normalizes and validates an address in the constructor, so every instance holds a lowercased,
/// trimmed username and domain that passed the checks below.
/// </summary>
public sealed record AgentMailAddress
{
    public AgentMailAddress(string username, string? domain = null)
    {
        // A null username becomes empty, which then fails the pattern, so null and blank are
        // rejected the same way.
        Username = (username ?? "").Trim().ToLowerInvariant();
        Domain = string.IsNullOrWhiteSpace(domain) ? "agentmail.to" : domain.Trim().ToLowerInvariant();
        // The pattern allows 1 to 64 characters that start and end with a letter or digit: "a" and
        // "a.b" pass, but ".a" fails. "a..b" matches the pattern but is rejected by the Contains
        // check. The domain must be at most 253 characters, parse as a DNS host name and contain a
        // dot, so "localhost" is rejected.
        if (!Regex.IsMatch(Username, "^[a-z0-9](?:[a-z0-9._-]{0,62}[a-z0-9])?$",
                RegexOptions.CultureInvariant) || Username.Contains("..", StringComparison.Ordinal) ||
            Domain.Length > 253 || Uri.CheckHostName(Domain) != UriHostNameType.Dns || !Domain.Contains('.'))
        {
            throw new ArgumentException(
                "Choose a mailbox name using letters, numbers, dots, hyphens or underscores and a valid domain.");
        }
    }

    public string Username { get; }
    public string Domain { get; }
    public string Email => Username + "@" + Domain;

    /// <summary>
    /// Derived only from Email: the SHA-256 of its UTF-8 bytes as 64 lowercase hex characters after
    /// the prefix. The same address therefore always yields the same client_id in CreateInboxAsync.
    /// </summary>
    public string ClientId => "lanverel-mailbox-" + Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(Email)));
}

public sealed record AgentMailInbox(string InboxId, string Email);

/// <summary>
/// JsonIgnore keeps Secret out of System.Text.Json output, and ToString returns fixed text, so
/// neither path writes the secret out.
/// </summary>
public sealed class AgentMailMailboxKey(string id, string secret)
{
    public string Id { get; } = id;
    [JsonIgnore] public string Secret { get; } = secret;

    public override string ToString() => "AgentMail mailbox credential (redacted)";
}

/// <summary>
/// DefinitiveRejection is true for local validation failures and for specific HTTP status codes. It
/// is false for unreachable service, unparsable or oversized responses and mismatched data.
/// </summary>
public sealed class AgentMailException(string message, bool definitiveRejection = false) : Exception(message)
{
    public bool DefinitiveRejection { get; } = definitiveRejection;
}

public sealed class AgentMailClient(HttpClient http) : IAgentMailClient
{
    public const string HttpClientName = "AgentMail";
    /// <summary>
    /// The trailing slash matters: new Uri(Api, "inboxes/x") resolves to ".../v0/inboxes/x", while
    /// a base without it would drop the v0 segment.
    /// </summary>
    private static readonly Uri Api = new("https://api.agentmail.to/v0/");
    /// <summary>
    /// CreateMailboxKeyAsync requests exactly these permissions and then verifies that the returned
    /// key grants all of them and no others.
    /// </summary>
    private static readonly string[] MailPermissions =
    [
        "inbox_read", "message_read", "message_update", "message_send", "message_delete",
        "label_spam_read", "label_trash_read", "label_blocked_read", "label_unauthenticated_read"
    ];

    /// <summary>
    /// A returned inbox_id that differs from the requested one, or a status of "paused", is a
    /// definitive rejection. A missing status is accepted.
    /// </summary>
    public async Task<AgentMailInbox> GetInboxAsync(string mailboxKey, string inboxId, CancellationToken ct)
    {
        using var doc = await MessageRequestAsync(HttpMethod.Get,
            InboxPath(inboxId),
            mailboxKey, null, null, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        if (Required(root, "inbox_id") != inboxId || Optional(root, "status") == "paused")
        {
            throw new AgentMailException("The configured AgentMail inbox is unavailable.", true);
        }
        return new AgentMailInbox(inboxId, Required(root, "email"));
    }

    /// <summary>
    /// Send and reply share SendAsync; the reply flag changes only the body fields, while the path
    /// selects the endpoint.
    /// </summary>
    public Task<AgentMailSendReceipt> SendMessageAsync(string mailboxKey, string inboxId,
        AgentMailMessageSend message, string idempotencyKey, CancellationToken ct)
        => SendAsync(mailboxKey, InboxPath(inboxId) + "/messages/send",
            message, idempotencyKey, false, ct);

    public Task<AgentMailSendReceipt> ReplyAsync(string mailboxKey, string inboxId, string messageId,
        AgentMailMessageSend message, string idempotencyKey, CancellationToken ct)
        => SendAsync(mailboxKey, InboxPath(inboxId) + "/messages/" + Segment(messageId) + "/reply",
            message, idempotencyKey, true, ct);

    private async Task<AgentMailSendReceipt> SendAsync(string key, string path,
        AgentMailMessageSend message, string idempotencyKey, bool reply, CancellationToken ct)
    {
        // Requires an idempotency key of 1 to 256 characters with no whitespace, and a non-blank
        // recipient. CR or LF is forbidden in the recipient, the subject and header values, and
        // header names may also not contain a colon, so no value can start a new header line.
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > 256 ||
            idempotencyKey.Any(char.IsWhiteSpace) ||
            string.IsNullOrWhiteSpace(message.Recipient) ||
            message.Recipient.IndexOfAny(['\r', '\n']) >= 0 ||
            message.Subject.IndexOfAny(['\r', '\n']) >= 0 ||
            message.Headers.Any(h => h.Key.IndexOfAny(['\r', '\n', ':']) >= 0 ||
                h.Value.IndexOfAny(['\r', '\n']) >= 0))
        {
            throw new AgentMailException("An exact recipient, content and idempotency key are required.", true);
        }
        // Exactly one recipient is sent, and the content goes under "html" or "text" depending on
        // the Html flag. Open tracking is always disabled.
        var body = new Dictionary<string, object?>
        {
            ["to"] = new[] { message.Recipient },
            [message.Html ? "html" : "text"] = message.Body,
            ["headers"] = message.Headers,
            ["track_opens"] = false
        };
        // Replies omit the subject and set reply_all to false; new messages carry the subject.
        if (reply) body["reply_all"] = false; else body["subject"] = message.Subject;
        if (message.Attachments is { Count: > 0 })
        {
            // Attachments are base64-encoded inline, growing 3 bytes to 4 characters. A
            // 4,500,000-byte file becomes 6,000,000 characters, which with the surrounding JSON
            // exceeds the 6,000,000-byte request cap in MessageRequestAsync.
            body["attachments"] = message.Attachments.Select(a => new
            {
                filename = a.FileName,
                content_type = a.ContentType,
                disposition = a.Disposition,
                content_id = a.ContentId,
                content = Convert.ToBase64String(a.Bytes)
            }).ToArray();
        }
        using var doc = await MessageRequestAsync(HttpMethod.Post, path,
            key, body, idempotencyKey, ct).ConfigureAwait(false);
        // The receipt needs both message_id and thread_id; if either is missing or blank, Required
        // throws a non-definitive exception after the send may already have happened.
        return new AgentMailSendReceipt(Required(doc.RootElement, "message_id"),
            Required(doc.RootElement, "thread_id"));
    }

    public async Task<AgentMailMessage> GetMessageAsync(string mailboxKey, string inboxId,
        string messageId, CancellationToken ct)
    {
        using var doc = await MessageRequestAsync(HttpMethod.Get,
            InboxPath(inboxId) + "/messages/" + Segment(messageId), mailboxKey, null, null, ct).ConfigureAwait(false);
        var message = ReadMessage(doc.RootElement, inboxId);
        // A mismatched id throws a non-definitive exception, so no message other than the
        // requested one is returned.
        if (message.MessageId != messageId) throw new AgentMailException("AgentMail returned a different message.");
        return message;
    }

    public async Task<AgentMailMessagePage> ListSentMessagesAsync(string mailboxKey, string inboxId, DateTime afterUtc, CancellationToken ct)
    {
        // Asks for at most 50 sent messages, including trashed ones, after the given instant in
        // round-trip "O" format. An Unspecified DateTime is treated as local time by
        // ToUniversalTime, and escaping keeps the colons of the timestamp inside the query value.
        using var doc = await MessageRequestAsync(HttpMethod.Get,
            InboxPath(inboxId) + "/messages?labels=sent&limit=50&include_trash=true&after=" +
            Uri.EscapeDataString(afterUtc.ToUniversalTime().ToString("O")), mailboxKey, null, null, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // More than 50 entries contradicts the requested limit and is rejected. The page's second
        // value is true only when next_page_token is a non-empty string.
        if (!root.TryGetProperty("messages", out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 50)
        {
            throw new AgentMailException("AgentMail returned an invalid message window.", false);
        }
        return new AgentMailMessagePage(values.EnumerateArray().Select(e => ReadMessage(e, inboxId)).ToArray(),
            !string.IsNullOrEmpty(Optional(root, "next_page_token")));
    }

    /// <summary>
    /// Every message must name the expected inbox. Header lookups ignore case, attachments are only
    /// counted, and missing subject becomes "".
    /// </summary>
    private static AgentMailMessage ReadMessage(JsonElement root, string inboxId)
    {
        if (Required(root, "inbox_id") != inboxId) throw new AgentMailException("AgentMail returned a different inbox.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("headers", out var h))
        {
            foreach (var header in h.EnumerateObject()) headers.Add(header.Name, header.Value.GetString() ?? "");
        }
        return new AgentMailMessage(inboxId, Required(root, "message_id"), Required(root, "thread_id"),
            Required(root, "from"), Strings(root, "to"), Optional(root, "subject") ?? "",
            Optional(root, "text"), Optional(root, "html"), headers,
            Optional(root, "in_reply_to"), Strings(root, "references"),
            root.TryGetProperty("attachments", out var a) ? a.GetArrayLength() : 0);
    }

    /// <summary>
    /// A missing property yields an empty array, and null entries become "".
    /// </summary>
    private static string[] Strings(JsonElement root, string name) =>
        root.TryGetProperty(name, out var x) ? x.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : [];

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string, such as null
    /// or a number.
    /// </summary>
    private static string? Optional(JsonElement root, string name) =>
        root.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    /// <summary>
    /// Rejects blank values, values over 320 characters and any control character. Escaping keeps
    /// the value a single path segment, so "a/b" is sent as "a%2Fb".
    /// </summary>
    private static string Segment(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 320 || value.Any(char.IsControl))
        {
            throw new AgentMailException("An exact bounded AgentMail identity is required.", true);
        }
        return Uri.EscapeDataString(value);
    }

    private static string InboxPath(string inboxId) => "inboxes/" + Segment(inboxId);

    private async Task<JsonDocument> MessageRequestAsync(HttpMethod method, string path, string key,
        object? body, string? operationKey, CancellationToken ct)
    {
        // A blank key or one with whitespace is rejected before any request is built; an
        // Authorization value with whitespace would be malformed.
        if (string.IsNullOrWhiteSpace(key) || key.Any(char.IsWhiteSpace))
        {
            throw new AgentMailException("The configured AgentMail mailbox credential is unavailable.", true);
        }
        using var request = new HttpRequestMessage(method, new Uri(Api, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (operationKey is not null) request.Headers.Add("Idempotency-Key", operationKey);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            // Checked on the serialized bytes, so base64 expansion and JSON overhead count toward
            // the 6,000,000-byte limit.
            if (bytes.Length > 6_000_000) throw new AgentMailException("The approved AgentMail message exceeds the provider request limit.", true);
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        try
        {
            // ResponseHeadersRead lets the body be read incrementally below, so an oversized
            // response is stopped at the cap instead of being buffered whole. Cancellation and
            // timeouts surface as OperationCanceledException-derived exceptions, which are not
            // caught here.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // 409 gets its own message about the idempotency key. Status codes 400, 401, 403,
                // 404, 409 and 422 are definitive; others such as 429 or 500 are not.
                var message = response.StatusCode == HttpStatusCode.Conflict
                    ? "AgentMail refused a conflicting idempotency key. Preserve the original operation and reconcile it."
                    : "AgentMail could not complete the mailbox operation. Verify the exact account and mailbox permissions.";
                throw new AgentMailException(message, response.StatusCode is HttpStatusCode.BadRequest
                    or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                    or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity);
            }
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) != 0)
            {
                // The cap is checked before each write, so buffer.Length never exceeds 2,000,000;
                // a body of 2,000,001 bytes throws on its last chunk.
                if (buffer.Length + read > 2_000_000) throw new AgentMailException("AgentMail returned an unexpectedly large message response.");
                buffer.Write(chunk, 0, read);
            }
            // The caller owns the returned JsonDocument; every caller in this class disposes it
            // with using.
            return JsonDocument.Parse(buffer.ToArray());
        }
        catch (HttpRequestException)
        {
            throw new AgentMailException("AgentMail could not be reached. The request outcome may be unknown.");
        }
        catch (JsonException)
        {
            throw new AgentMailException("AgentMail returned an invalid message response.");
        }
    }

    public async Task<AgentMailInbox> CreateInboxAsync(string managementKey, AgentMailAddress address,
        string displayName, CancellationToken ct)
    {
        // Uses the management key through PostAsync, which sends no idempotency header; the
        // deterministic client_id is the only repeatable field.
        using var doc = await PostAsync("inboxes", managementKey,
            new
            {
                username = address.Username,
                domain = address.Domain,
                display_name = displayName,
                client_id = address.ClientId
            }, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        var id = Required(root, "inbox_id");
        var email = Required(root, "email");
        // The email is compared ignoring case because the address was lowercased locally. A paused
        // inbox or another address throws a non-definitive exception after the inbox may already
        // exist.
        if (!string.Equals(email, address.Email, StringComparison.OrdinalIgnoreCase) ||
            (root.TryGetProperty("status", out var status) && status.GetString() == "paused"))
        {
            throw new AgentMailException(
                "AgentMail returned a different or paused mailbox. Review the inbox in AgentMail before continuing.");
        }
        return new AgentMailInbox(id, email);
    }

    public async Task<AgentMailMailboxKey> CreateMailboxKeyAsync(string managementKey,
        string inboxId, string name, CancellationToken ct)
    {
        // The inbox id is escaped directly with Uri.EscapeDataString rather than through Segment,
        // so Segment's length and control-character checks do not apply here.
        using var doc = await PostAsync("inboxes/" + Uri.EscapeDataString(inboxId) + "/api-keys", managementKey,
            new
            {
                name,
                permissions = MailPermissions.ToDictionary(p => p, _ => true)
            }, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Accepts the key only when it belongs to the requested inbox, every requested permission
        // is JSON true, and no unrequested permission is true. Extra permissions reported as false
        // are allowed.
        if (Required(root, "inbox_id") != inboxId || !root.TryGetProperty("permissions", out var returned) ||
            MailPermissions.Any(p => !returned.TryGetProperty(p, out var value) || value.ValueKind != JsonValueKind.True) ||
            returned.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.True && !MailPermissions.Contains(p.Name)))
        {
            throw new AgentMailException(
                "AgentMail did not return the requested mailbox-only permissions. Review the new key in AgentMail.");
        }
        // Both the key id and the secret must be non-blank strings; the secret is then held only
        // inside AgentMailMailboxKey.
        return new AgentMailMailboxKey(Required(root, "api_key_id"), Required(root, "api_key"));
    }

    private async Task<JsonDocument> PostAsync(string path, string key, object body, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Any(char.IsWhiteSpace))
        {
            throw new AgentMailException("Enter a valid AgentMail management API key.", true);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Api, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Content = JsonContent.Create(body);
        try
        {
            // Unlike MessageRequestAsync, this buffers the whole response before the 64 KiB size
            // check, because setup responses are small.
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                        "AgentMail rejected the API key or permissions. Verify the organization and allow inbox and mailbox-key creation.",
                    HttpStatusCode.Conflict =>
                        "That AgentMail address is already in use. Choose another name or connect the existing mailbox.",
                    HttpStatusCode.TooManyRequests =>
                        "AgentMail's rate or plan limit was reached. Check your plan and retry later.",
                    _ => "AgentMail could not complete mailbox setup. Check your domain and account in the AgentMail console."
                };
                // 429 counts as definitive here, unlike in MessageRequestAsync, alongside 400,
                // 401, 403, 404, 409 and 422.
                throw new AgentMailException(message,
                    response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or
                    HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or
                    HttpStatusCode.UnprocessableEntity or HttpStatusCode.TooManyRequests);
            }
            var content = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (content.Length > 64 * 1024)
            {
                throw new AgentMailException("AgentMail returned an unexpectedly large setup response.");
            }
            return JsonDocument.Parse(content);
        }
        catch (HttpRequestException)
        {
            throw new AgentMailException("AgentMail could not be reached. The request outcome may be unknown.");
        }
        catch (JsonException)
        {
            throw new AgentMailException("AgentMail returned an invalid setup response.");
        }
    }

    /// <summary>
    /// The property must exist, be a JSON string and be non-whitespace. Otherwise it throws a
    /// non-definitive exception, for setup and mailbox responses alike.
    /// </summary>
    private static string Required(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new AgentMailException("AgentMail returned an incomplete setup response.", false);
        }
        return value.GetString()!;
    }
}
