/*
 * Builds a readable approval prompt for a connected agent's tool call, and fingerprints the
 * request with a SHA-256 of the request text plus a key-sorted copy of the input. Later it reads
 * the hash and the send target back out of the stored prompt text. For ExternalSend tools,
 * AppControlSendEnvelope pulls the account, recipients, subject and body from loosely named JSON
 * fields. When no envelope can be read, the prompt shows a sanitized dump of the input instead.
 * ReadInputHash and ReadEnvelope depend on the label text Build writes, so the labels and their
 * parsers must change together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.AppControl;

/// <summary>Typed view of an AppControl send request. Recipients split only on , and ;.</summary>
public sealed record AppControlSendEnvelope(
    Guid AccountId,
    IReadOnlyList<string> Recipients,
    string? Subject,
    string? Body)
{
    public const int MaxRecipients = 25;
    public const int MaxRecipientsChars = 1500;

    /// <summary>
    /// Every field listed here is merged into one flat list, so the prompt keeps no difference
    /// between to, cc and bcc.
    /// </summary>
    private static readonly string[] RecipientFields = ["to", "cc", "bcc", "recipients"];
    private static readonly string[] SubjectFields = ["subject", "title"];
    private static readonly string[] BodyFields = ["text", "body", "textBody", "message", "content"];

    public static AppControlSendEnvelope? TryRead(JsonObject input)
    {
        // Either key spelling works, but the value must be a JSON string that parses to a
        // non-empty Guid; a number or a missing key gives null.
        if ((input["accountId"] ?? input["account_id"]) is not JsonValue accountValue ||
            !accountValue.TryGetValue<string>(out var accountId) ||
            !Guid.TryParse(accountId, out var account) ||
            account == Guid.Empty)
        {
            return null;
        }

        var raw = RecipientFields.SelectMany(field => Strings(input[field])).ToArray();
        if (raw.Length == 0 || raw.Any(r => !IsBareAddress(r))) return null;

        var normalized = raw.Select(NormalizeAddress).Distinct(StringComparer.Ordinal).ToArray();
        // The length is measured on the same ", "-joined form the digest prints; 25 addresses of
        // 60 chars give 1500 + 24×2 = 1548, which is rejected.
        if (normalized.Length > MaxRecipients || string.Join(", ", normalized).Length > MaxRecipientsChars)
        {
            return null;
        }

        return new AppControlSendEnvelope(
            account,
            normalized,
            FirstString(input, SubjectFields),
            FirstString(input, BodyFields));
    }

    /// <summary>Bare mailbox only: one @, no whitespace, controls, quotes, or display-name/list syntax.</summary>
    public static bool IsBareAddress(string raw)
    {
        var value = raw.Trim();
        if (value.Length == 0 || value.Length > 320 ||
            value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '"' or ',' or ';' or '<' or '>'))
        {
            return false;
        }

        var at = value.IndexOf('@');
        // at > 0 requires a local part, the LastIndexOf check allows exactly one @, and the last
        // test requires a domain, so "a@" and "@b" both fail.
        return at > 0 && at == value.LastIndexOf('@') && at < value.Length - 1;
    }

    public static string NormalizeAddress(string raw)
    {
        var value = raw.Trim();
        var angle = value.LastIndexOf('<');
        var close = value.LastIndexOf('>');
        if (angle >= 0 && close > angle) value = value[(angle + 1)..close];
        return value.Trim().Trim('"').ToLowerInvariant();
    }

    /// <summary>
    /// String values are split on , and ; and arrays are flattened recursively; numbers and objects
    /// contribute nothing.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text.Split(',', ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        JsonArray array => array.SelectMany(Strings),
        _ => []
    };

    /// <summary>
    /// Fields are tried in listed order; an earlier field that holds blank text or a non-string is
    /// skipped in favour of a later one.
    /// </summary>
    private static string? FirstString(JsonObject input, string[] fields) => fields
        .Select(field => input[field] as JsonValue)
        .Where(v => v is not null)
        .Select(v => v!.TryGetValue<string>(out var s) ? s : null)
        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
}

/// <summary>Outbound approval digest: readable tool, target, subject, and body before approval. Input hash stays in the prompt.</summary>
public sealed record AppControlApprovalDigest(
    string ToolId,
    string Title,
    string Prompt,
    string InputHash,
    AppControlSendEnvelope? Envelope)
{
    public const string HashLabel = "Input SHA-256: ";
    private const string AccountLabel = "Account: ";
    private const string RecipientsLabel = "Recipients: ";
    private const int MaxRequest = 400;
    private const int MaxBody = 600;
    private const int MaxInput = 1200;
    private const int MaxTitle = 300;

    public static AppControlApprovalDigest Build(ToolDescriptor tool, JsonObject input, string request, string appName)
    {
        // The hash covers the full input and request, not the truncated text shown below.
        var inputHash = HashInput(input, request);
        var envelope = tool.SideEffect == ToolSideEffect.ExternalSend ? AppControlSendEnvelope.TryRead(input) : null;
        var lines = new StringBuilder();
        lines.Append("A connected agent asked ").Append(appName).Append(" to run ").Append(tool.ToolId).Append('.').AppendLine();
        lines.Append("Action: ").AppendLine(OneLine(string.IsNullOrWhiteSpace(tool.Description) ? tool.ToolId : tool.Description, 200));
        lines.Append("Effect: ").AppendLine(tool.SideEffect.ToString());
        lines.Append("Request: ").AppendLine(OneLine(request, MaxRequest));
        string title;

        if (envelope is not null)
        {
            // The "D" format is what ReadEnvelope's Guid.TryParse reads back.
            lines.Append(AccountLabel).AppendLine(envelope.AccountId.ToString("D"));
            lines.Append(RecipientsLabel).AppendLine(string.Join(", ", envelope.Recipients));
            if (envelope.Subject is { } subject) lines.Append("Subject: ").AppendLine(OneLine(subject, 200));
            if (envelope.Body is { } body)
            {
                var shown = OneLine(body, MaxBody);
                lines.Append("Body: ").Append(shown);
                // OneLine adds an ellipsis after cutting, so a truncated body is MaxBody + 1 long;
                // the note reports the raw length before whitespace collapsing.
                if (shown.Length > MaxBody)
                {
                    lines.Append(" (showing ").Append(MaxBody).Append(" of ").Append(body.Length)
                        .Append(" characters; the approval covers the whole message)");
                }
                lines.AppendLine();
            }

            var extra = envelope.Recipients.Count - 1;
            title = tool.ToolId + " to " + envelope.Recipients[0] + (extra > 0 ? $" and {extra} more" : "");
        }
        else
        {
            lines.Append("Input: ").AppendLine(OneLine(AgentActionReceiptSanitizer.SanitizeInput(input, MaxInput), MaxInput));
            title = tool.ToolId;
        }

        // The hash line is written last, and ReadInputHash takes the last matching line.
        lines.Append(HashLabel).Append(inputHash);
        // Titles are cut at 300 characters with no ellipsis.
        return new AppControlApprovalDigest(tool.ToolId, title.Length <= MaxTitle ? title : title[..MaxTitle], lines.ToString(), inputHash, envelope);
    }

    public static string HashInput(JsonObject input, string request)
    {
        // Runs of whitespace in the request collapse and input keys are sorted, so "send  now" and
        // "send now", or reordered keys, hash the same.
        var canonical = string.Join(' ', request.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) +
            "\n" + (Canonical(input)?.ToJsonString() ?? "{}");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>Recover the input hash recorded last in the prompt.</summary>
    public static string? ReadInputHash(string prompt)
    {
        var hash = Lines(prompt).LastOrDefault(l => l.StartsWith(HashLabel, StringComparison.Ordinal))?[HashLabel.Length..].Trim();
        // Anything other than exactly 64 hex digits yields null, and the result is always
        // lower-case.
        return hash is { Length: 64 } && hash.All(Uri.IsHexDigit) ? hash.ToLowerInvariant() : null;
    }

    /// <summary>Fresh read of the approved envelope from the stored prompt.</summary>
    public static (Guid AccountId, IReadOnlyList<string> Recipients)? ReadEnvelope(string prompt)
    {
        Guid? account = null;
        string[]? recipients = null;
        // Later lines overwrite earlier ones, so the last Account and Recipients lines win.
        foreach (var line in Lines(prompt))
        {
            if (line.StartsWith(AccountLabel, StringComparison.Ordinal) &&
                Guid.TryParse(line[AccountLabel.Length..].Trim(), out var parsed))
            {
                account = parsed;
            }
            else if (line.StartsWith(RecipientsLabel, StringComparison.Ordinal))
            {
                // Splits only on commas, matching the separator Build writes, then normalizes each
                // address again.
                recipients = line[RecipientsLabel.Length..]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(AppControlSendEnvelope.NormalizeAddress)
                    .Where(r => r.Length > 0)
                    .ToArray();
            }
        }
        return account is { } a && a != Guid.Empty && recipients is { Length: > 0 } ? (a, recipients) : null;
    }

    /// <summary>
    /// Also accepts CRLF prompts by dropping the trailing carriage return.
    /// </summary>
    private static IEnumerable<string> Lines(string prompt) => prompt.Split('\n').Select(l => l.TrimEnd('\r'));

    private static string OneLine(string value, int max)
    {
        var trimmed = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    /// <summary>
    /// Object keys are sorted recursively while array order is kept; leaves are deep-cloned because
    /// a JsonNode can belong to only one parent.
    /// </summary>
    private static JsonNode? Canonical(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
        JsonArray arr => new JsonArray(arr.Select(Canonical).ToArray()),
        null => null,
        _ => node.DeepClone()
    };
}
