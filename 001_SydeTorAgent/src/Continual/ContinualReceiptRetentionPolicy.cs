/*
 * Decides whether a stored tool receipt may be compacted and, if so, replaces its long result and
 * input text with a SHA-256 digest plus a short excerpt. ReceiptHold checks goal-level holds first
 * and then receipt-level holds in a fixed order, returning the first reason found; only None
 * allows Compact to run. Compact digests the result and the input separately. RenderResult and
 * RenderInput write markers that LooksCompacted and TryReadExcerpt recognise, so text that is
 * already compacted is never digested again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

/// <summary>Pure receipt-retention rule. Durability and claiming live in storage.</summary>
public static class ContinualReceiptRetentionPolicy
{
    public const string ResultMarkerPrefix = "[Compacted receipt text: ";
    public const string InputMarkerProperty = "$compacted";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ContinualReceiptRetentionHold GoalHold(ContinualObjectiveSnapshot goal, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(goal);
        if (goal.Mission is not null) { return ContinualReceiptRetentionHold.MissionGoal; }
        // A goal that is not terminal is held as active in the InProgress, VerificationPending and
        // Uncertain states; in other states it is held while it has a lease token or a lease
        // expiry later than now.
        if (!ContinualObjectiveStateMachine.IsTerminal(goal.Status)) { return goal.Status is ContinualObjectiveStatus.InProgress or ContinualObjectiveStatus.VerificationPending or ContinualObjectiveStatus.Uncertain ? ContinualReceiptRetentionHold.GoalActive : goal.LeaseToken is not null || goal.LeaseExpiresAtUtc > now ? ContinualReceiptRetentionHold.GoalLeased : ContinualReceiptRetentionHold.None; }
        return ContinualReceiptRetentionHold.None;
    }

    public static ContinualReceiptRetentionHold ReceiptHold(ContinualObjectiveSnapshot goal, ContinualToolReceipt receipt, ContinualReceiptRetentionOptions options, DateTimeOffset now, IReadOnlyDictionary<int, DateTimeOffset>? attemptEnds = null)
    {
        ArgumentNullException.ThrowIfNull(receipt); ArgumentNullException.ThrowIfNull(options);
        // The order of checks matters: the first hold found wins, so a goal-level reason hides
        // every receipt-level one.
        var goalHold = GoalHold(goal, now); if (goalHold != ContinualReceiptRetentionHold.None) { return goalHold; }
        if (receipt.State == ContinualToolReceiptState.Started) { return ContinualReceiptRetentionHold.ReceiptOpen; }
        if (receipt.HostResolution is not null) { return ContinualReceiptRetentionHold.HostProof; }
        if (MissionTransitions.NeedsInspection(receipt)) { return ContinualReceiptRetentionHold.NeedsInspection; }
        if (IsProofObservation(goal, receipt)) { return ContinualReceiptRetentionHold.ProofObservation; }
        var terminal = ContinualObjectiveStateMachine.IsTerminal(goal.Status);
        // On an unfinished goal the newest attempt is still running. For example, with
        // AttemptCount 3, a receipt from attempt 3 is held as AttemptOpen, while one from attempt
        // 2 continues to the age check.
        if (!terminal && receipt.Attempt >= goal.AttemptCount) { return ContinualReceiptRetentionHold.AttemptOpen; }
        // Preloaded ends are used when they contain this attempt; otherwise they are rebuilt from
        // the goal's receipts, and the indexer throws KeyNotFoundException if no receipt of the
        // goal has that attempt.
        var ends = attemptEnds is not null && attemptEnds.TryGetValue(receipt.Attempt, out var loaded) ? loaded : AttemptEnds(goal)[receipt.Attempt];
        // For a terminal goal, age is measured from the later of the attempt's end and the goal's
        // last update.
        if (terminal && goal.UpdatedAtUtc > ends) { ends = goal.UpdatedAtUtc; }
        // Example: with ClosedAttemptAge of 7 days and an attempt that ended 3 days ago, ends is
        // later than now minus 7 days, so the receipt is TooRecent.
        if (ends > now - (terminal ? options.TerminalGoalAge : options.ClosedAttemptAge)) { return ContinualReceiptRetentionHold.TooRecent; }
        if (!IsCompactable(receipt.Result, receipt.CompactedResult, options) && !IsCompactable(receipt.InputJson, receipt.CompactedInput, options)) { return ContinualReceiptRetentionHold.NothingToCompact; }
        return ContinualReceiptRetentionHold.None;
    }

    public static IReadOnlyDictionary<int, DateTimeOffset> AttemptEnds(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var ends = new Dictionary<int, DateTimeOffset>();
        foreach (var receipt in goal.Receipts)
        {
            // An attempt ends at the latest completion among its receipts; a receipt with no
            // completion time counts from its start.
            var end = receipt.CompletedAtUtc ?? receipt.StartedAtUtc;
            if (!ends.TryGetValue(receipt.Attempt, out var previous) || end > previous) { ends[receipt.Attempt] = end; }
        }
        return ends;
    }

    public static bool IsProofObservation(ContinualObjectiveSnapshot goal, ContinualToolReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(goal); ArgumentNullException.ThrowIfNull(receipt);
        // A receipt is proof if any host resolution on the goal binds an observation with the same
        // attempt and an ordinally equal ToolCallId.
        foreach (var proof in goal.Receipts) if (proof.HostResolution is { } resolution) foreach (var binding in resolution.Observations) if (binding is not null && binding.Attempt == receipt.Attempt && string.Equals(binding.ToolCallId, receipt.ToolCallId, StringComparison.Ordinal)) { return true; }
        return false;
    }

    public static bool IsCompactable(string? text, ContinualReceiptTextDigest? existing, ContinualReceiptRetentionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The text must be strictly longer than MinimumTextLength, have no stored digest, and
        // carry neither marker, so compacting twice changes nothing.
        return existing is null && text is not null && text.Length > options.MinimumTextLength && !LooksCompacted(text);
    }

    public static bool LooksCompacted(string? text)
        => IsCompactedResult(text) || text?.StartsWith("{\"$compacted\"", StringComparison.Ordinal) == true;

    public static (ContinualReceiptTextDigest Digest, string Excerpt) Digest(string text, int excerptBytes, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(text);
        var bytes = Encoding.UTF8.GetBytes(text);
        var excerpt = Excerpt(text, excerptBytes);
        // The hash and byte length cover the whole UTF-8 text, while ExcerptBytes records only the
        // kept prefix.
        return (new(Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, Encoding.UTF8.GetByteCount(excerpt), now), excerpt);
    }

    public static string Excerpt(string text, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(text);
        var bytes = 0; var chars = 0;
        // The loop steps through whole runes so no multi-byte character is split. With maxBytes 5,
        // "abcé€" keeps "abcé" (3+2 bytes) and stops before the 3-byte €.
        foreach (var rune in text.EnumerateRunes()) { var length = rune.Utf8SequenceLength; if (bytes + length > maxBytes) { break; } bytes += length; chars += rune.Utf16SequenceLength; }
        return chars < text.Length ? text[..chars] : text;
    }

    public static string RenderResult(ContinualReceiptTextDigest digest, string excerpt)
    {
        ArgumentNullException.ThrowIfNull(digest); ArgumentNullException.ThrowIfNull(excerpt);
        // The header holds no newline, so TryReadExcerpt can take everything after the first
        // newline as the excerpt.
        return $"{ResultMarkerPrefix}{digest.ByteLength} bytes, sha256 {digest.Sha256}, compacted {digest.CompactedAtUtc:O}. The first {digest.ExcerptBytes} bytes follow.]\n{excerpt}";
    }

    public static string RenderInput(ContinualReceiptTextDigest digest, string excerpt)
    {
        ArgumentNullException.ThrowIfNull(digest); ArgumentNullException.ThrowIfNull(excerpt);
        return JsonSerializer.Serialize(new Dictionary<string, object?> { [InputMarkerProperty] = "receipt input", ["byteLength"] = digest.ByteLength, ["sha256"] = digest.Sha256, ["compactedAtUtc"] = digest.CompactedAtUtc, ["excerpt"] = excerpt }, Json);
    }

    public static bool IsCompactedResult(string? text)
        => text?.StartsWith(ResultMarkerPrefix, StringComparison.Ordinal) ?? false;

    public static bool TryReadExcerpt(string? text, out string excerpt)
    {
        excerpt = "";
        if (string.IsNullOrEmpty(text)) { return false; }
        // For a compacted result, a missing newline yields an empty excerpt but still returns
        // true.
        if (IsCompactedResult(text)) { var line = text.IndexOf('\n'); excerpt = line < 0 ? "" : text[(line + 1)..]; return true; }
        if (text[0] != '{') { return false; }
        // Only a JSON object with the marker property and a string excerpt counts; malformed JSON
        // returns false rather than throwing.
        try { using var document = JsonDocument.Parse(text); if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(InputMarkerProperty, out _) || !document.RootElement.TryGetProperty("excerpt", out var value) || value.ValueKind != JsonValueKind.String) { return false; } excerpt = value.GetString() ?? ""; return true; }
        catch (JsonException) { return false; }
    }

    public static ContinualToolReceipt Compact(ContinualToolReceipt receipt, ContinualReceiptRetentionOptions options, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(receipt); ArgumentNullException.ThrowIfNull(options);
        // A default tuple has a null Digest, which marks "not compacted" below; both digests share
        // the same timestamp.
        var result = IsCompactable(receipt.Result, receipt.CompactedResult, options) ? Digest(receipt.Result!, options.ExcerptBytes, now) : default;
        var input = IsCompactable(receipt.InputJson, receipt.CompactedInput, options) ? Digest(receipt.InputJson!, options.ExcerptBytes, now) : default;
        // The same instance is returned when neither text qualifies.
        if (result.Digest is null && input.Digest is null) { return receipt; }
        // The with-expression copies the receipt and replaces only the fields whose text was
        // digested, keeping any earlier digests.
        return receipt with { Result = result.Digest is null ? receipt.Result : RenderResult(result.Digest, result.Excerpt), CompactedResult = result.Digest ?? receipt.CompactedResult, InputJson = input.Digest is null ? receipt.InputJson : RenderInput(input.Digest, input.Excerpt), CompactedInput = input.Digest ?? receipt.CompactedInput };
    }
}
