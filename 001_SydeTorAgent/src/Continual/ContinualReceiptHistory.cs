/*
 * Lists and reads retained tool-call receipts in bounded pieces. List filters receipts by a
 * sequence ceiling and an optional tool-name substring, then returns one page with a skip cursor
 * and the ceiling it used; passing that ceiling back leaves out receipts added later. Read selects
 * one receipt by attempt and call id and returns a slice of its input, result or serialized host
 * resolution. The slice comes with the next offset and a digest of the full text.
 */
using System.Text.Json;

namespace SydeTor.Agent.Continual;

public sealed record ReceiptHistoryRead(int Attempt, string CallId, string Field = "result", int Offset = 0);
public sealed record ReceiptHistoryEntry(int Attempt, string CallId, string Tool, string State,
    bool WasDispatched, bool IsError, DateTimeOffset StartedAt, DateTimeOffset? CompletedAt,
    int? InputLength, int? ResultLength, bool HasHostResolution);
public sealed record ReceiptHistoryPage(ReceiptHistoryEntry[] Calls, int? NextSkip, long ThroughSequence);
public sealed record ReceiptHistoryText(int Attempt, string CallId, string Field, string? Text, int Offset,
    int? TotalLength, int? NextOffset, string? Sha256);

public static class ContinualReceiptHistory
{
    /// <summary>
    /// Maximum UTF-16 characters that Read returns per call.
    /// </summary>
    public const int ChunkCharacters = 12_000;

    // Discovery is bounded and ordered from the goal's in-memory history, newest attempt first.
    public static ReceiptHistoryPage List(IReadOnlyList<ContinualToolReceipt> receipts,
        ReceiptHistoryQuery query)
    {
        if (query.Skip < 0 || query.Take < 1 || query.Take > 50 || query.Tool?.Length > 200 ||
            query.ThroughSequence < 0)
            throw new ArgumentException("Choose a nonnegative offset and between 1 and 50 calls.");
        // With no ceiling given, the newest sequence is used; an empty list gives 0, and sequences
        // 3, 7 and 9 give 9.
        long through = query.ThroughSequence ??
            receipts.Select(r => r.Sequence).DefaultIfEmpty().Max();
        // One extra row is taken so a further page can be detected without counting every match.
        var matched = receipts.Where(r => r.Sequence <= through && (string.IsNullOrWhiteSpace(query.Tool) ||
            r.ToolName.Contains(query.Tool, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(r => r.Attempt).ThenByDescending(r => r.Sequence)
            .Skip(query.Skip).Take(query.Take + 1).ToArray();
        var page = matched.Take(query.Take).Select(r => new ReceiptHistoryEntry(r.Attempt, r.ToolCallId,
            r.ToolName, r.State.ToString(), r.WasDispatched, r.IsError, r.StartedAtUtc, r.CompletedAtUtc,
            r.InputJson?.Length, r.Result?.Length, r.HostResolution is not null)).ToArray();
        // With Skip 0 and Take 10, eleven matches give NextSkip 10 and ten or fewer give null.
        return new(page, matched.Length > query.Take ? query.Skip + query.Take : null, through);
    }

    public static ReceiptHistoryText Read(IReadOnlyList<ContinualToolReceipt> receipts, ReceiptHistoryRead query)
    {
        if (query.Offset < 0 || query.Attempt < 1 || string.IsNullOrWhiteSpace(query.CallId) ||
            query.CallId.Length > 500 || query.Field is not ("input" or "result" or "resolution"))
            throw new ArgumentException("Select an exact listed attempt and call, input, result or resolution, and a nonnegative offset.");
        // SingleOrDefault also throws if two receipts share the same attempt and call id.
        var receipt = receipts.SingleOrDefault(r => r.Attempt == query.Attempt && r.ToolCallId == query.CallId) ??
            throw new InvalidOperationException("This goal has no retained call with that identity.");
        // Validation admits only three fields, so the default arm serves "result".
        string? value = query.Field switch
        {
            "input" => receipt.InputJson,
            "resolution" => receipt.HostResolution is null ? null : JsonSerializer.Serialize(receipt.HostResolution),
            _ => receipt.Result
        };
        // An offset equal to the length is accepted and returns an empty slice.
        if (query.Offset > (value?.Length ?? 0)) throw new ArgumentException("The offset is past the saved text.");
        // For a 30,000-character text, offset 24,000 gives 6,000 characters and no next offset.
        int length = Math.Min(ChunkCharacters, (value?.Length ?? 0) - query.Offset);
        // The digest covers the whole saved text, not just the returned slice.
        return new(query.Attempt, query.CallId, query.Field, value?.Substring(query.Offset, length), query.Offset,
            value?.Length, query.Offset + length < value?.Length ? query.Offset + length : null,
            value is null ? null : ContinualDeliveryEvidence.OutputDigest(value));
    }
}
