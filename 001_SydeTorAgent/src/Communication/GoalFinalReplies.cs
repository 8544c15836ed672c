using System.Text.Json;

namespace SydeTor.Agent.Communication;

/// <summary>Exactly one structured reply acknowledgement carried by a terminal workflow.</summary>
/// <param name="DeliveryId">The delivery authority shown in context.</param>
/// <param name="MessageId">The message identity returned for phase and tool correlation.</param>
/// <param name="Text">The bounded human-visible reply text.</param>
/// <param name="Disposition">The non-final state being acknowledged.</param>
public sealed record GoalFinalReply(string DeliveryId, string MessageId, string Text, GoalDeliveryState Disposition);

/// <summary>Well-typed final-reply envelope.</summary>
/// <param name="GoalId">The goal being closed.</param>
/// <param name="Replies">One or more inclusive reply acknowledgements.</param>
public sealed record GoalFinalReplyEnvelope(Guid GoalId, IReadOnlyList<GoalFinalReply> Replies);

/// <summary>Auditable result of parsing a terminal reply envelope.</summary>
/// <param name="Present">Whether the exact marker appeared in an executable position.</param>
/// <param name="Valid">Whether the envelope was complete.</param>
/// <param name="Error">Actionable validation detail.</param>
/// <param name="Envelope">Typed data when valid.</param>
/// <param name="VisibleText">Text to append after removing only a valid envelope.</param>
public sealed record GoalFinalReplyParseResult(bool Present, bool Valid, string? Error, GoalFinalReplyEnvelope? Envelope, string VisibleText);

/// <summary>Strict parser and fixed marker for terminal reply acknowledgements.</summary>
public static class GoalFinalReplies
{
    /// <summary>Opening marker.</summary>
    public const string OpenMarker = "<goal-message-replies>";

    /// <summary>Closing marker.</summary>
    public const string CloseMarker = "</goal-message-replies>";

    /// <summary>Maximum distinct tokens a terminal envelope may acknowledge.</summary>
    public const int MaximumReplies = 16;

    /// <summary>Maximum total UTF-16 characters across all reply texts.</summary>
    public const int MaximumTextCharacters = 16_000;

    /// <summary>Extracts and validates one exclusive reply envelope without repairing model output.</summary>
    /// <param name="output">Raw terminal text.</param>
    /// <returns>The executable envelope, its visible remainder, or an actionable invalid outcome.</returns>
    public static GoalFinalReplyParseResult Parse(string output)
    {
        int start = output.IndexOf(OpenMarker, StringComparison.Ordinal), end = output.IndexOf(CloseMarker, StringComparison.Ordinal);
        if (start < 0 && end < 0)
        {
            return new(false, true, null, null, output);
        }
        if (start < 0 || end < start || output[(end + CloseMarker.Length)..].Any(c => !char.IsWhiteSpace(c)) || output.IndexOf(OpenMarker, start + OpenMarker.Length, StringComparison.Ordinal) >= 0 || output.IndexOf(CloseMarker, end + CloseMarker.Length, StringComparison.Ordinal) >= 0)
        {
            return Invalid();
        }
        string executableBeforeClose = output[..start];
        if (executableBeforeClose.Split("```", StringSplitOptions.None).Length % 2 == 0 || executableBeforeClose.Split("~~~", StringSplitOptions.None).Length % 2 == 0)
        {
            return Invalid();
        }
        string body = output[(start + OpenMarker.Length)..end];
        if (body.Length > 131_072)
        {
            return Invalid();
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            if (!Properties(root, "goalId", "replies") || !root.TryGetProperty("goalId", out JsonElement goalElement) || goalElement.ValueKind != JsonValueKind.String || !Guid.TryParseExact(goalElement.GetString(), "D", out Guid goalId) || goalId == Guid.Empty || !root.TryGetProperty("replies", out JsonElement repliesElement) || repliesElement.ValueKind != JsonValueKind.Array)
            {
                return Invalid();
            }
            int count = repliesElement.GetArrayLength();
            if (count < 1 || count > MaximumReplies)
            {
                return Invalid();
            }
            List<GoalFinalReply> replies = [];
            HashSet<string> messageIds = new(StringComparer.Ordinal);
            int textCount = 0;
            foreach (JsonElement item in repliesElement.EnumerateArray())
            {
                if (!Properties(item, "deliveryId", "messageId", "text", "disposition") || !String(item, "deliveryId", out string? deliveryId) || !Identity(deliveryId!) || !String(item, "messageId", out string? messageId) || !Identity(messageId!) || !messageIds.Add(messageId!) || !String(item, "text", out string? text) || string.IsNullOrWhiteSpace(text) || (textCount += text!.Length) > MaximumTextCharacters || !String(item, "disposition", out string? disposition))
                {
                    return Invalid();
                }
                GoalDeliveryState? state = disposition!.ToLowerInvariant() switch { "read" => GoalDeliveryState.Read, "incorporated" => GoalDeliveryState.Incorporated, "replied" => GoalDeliveryState.Replied, _ => null };
                if (state is null)
                {
                    return Invalid();
                }
                replies.Add(new(deliveryId!, messageId!, text!, state.Value));
            }
            return new(true, true, null, new(goalId, replies.ToArray()), executableBeforeClose.TrimEnd());
        }
        catch (JsonException)
        {
            return Invalid();
        }

        GoalFinalReplyParseResult Invalid() => new(true, false, "The terminal goal-message reply envelope is malformed; the original output and inbox were retained.", null, output);
    }

    /// <summary>Validates an opaque authority by length and non-structural content.</summary>
    private static bool Identity(string value) => value.Length is > 0 and <= 256 && !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// <summary>Gets one JSON string property.</summary>
    private static bool String(JsonElement item, string property, out string? value)
    {
        value = "";
        if (!item.TryGetProperty(property, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = element.GetString();
        return true;
    }

    /// <summary>Validates an object's exact key set.</summary>
    private static bool Properties(JsonElement item, params string[] expected)
    {
        return item.ValueKind == JsonValueKind.Object && item.EnumerateObject().Count() == expected.Length && item.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() == expected.Length && item.EnumerateObject().All(p => expected.Contains(p.Name, StringComparer.Ordinal));
    }
}
