/*
 * Keeps scrubbed tool output in per-conversation in-memory buckets and serves it back in pieces.
 * StoreCore clamps and scrubs the raw text through ToolOutputSpillHelpers, splits it into lines
 * once, and files an Entry under a fresh id in the conversation's bucket, pruning by age and count
 * under that bucket's lock. Slice and Search look the entry up through Find, which applies the
 * same pruning, then hand the cached lines to BuildSlice or BuildSearch. ToolOutputSpillFormatter
 * turns a record and its scrubbed text into the compact JSON preview that stands in for the full
 * output.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.ToolUseEngine;

internal static class ToolOutputSpillHelpers
{
    private const string RedactedMarker = "[redacted]";
    /// <summary>
    /// Bounds each regex match call; a match that runs longer throws RegexMatchTimeoutException,
    /// which BuildSearch does not catch, so it reaches the caller.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Clamps first and scrubs second, so the byte cap is applied to the raw text and the returned
    /// string is whatever CredentialPatterns.Scrub makes of the clamped prefix. A maxBytes of zero
    /// or less disables the cap.
    /// </summary>
    public static string ScrubAndClamp(string? rawOutput, int maxBytes)
    {
        var content = rawOutput ?? string.Empty;
        if (maxBytes > 0 && Encoding.UTF8.GetByteCount(content) > maxBytes)
            content = TruncateUtf8Chars(content, maxBytes);
        return CredentialPatterns.Scrub(content, RedactedMarker);
    }

    public static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // CRLF is folded first so it becomes one break rather than two; lone CR is then treated as
        // a break too. A trailing newline yields a final empty element, so "a\n" counts as two
        // lines, while an empty string has zero.
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    }

    public static ToolOutputSliceResult BuildSlice(
        ToolOutputSpillRecord record,
        string[] lines,
        int startLine,
        int lineCount,
        int maxChars)
    {
        var total = lines.Length;
        // Line numbers are 1-based; an empty output still reports start 1 so the result stays
        // well-formed.
        var start = total == 0 ? 1 : Math.Clamp(startLine, 1, total);
        var requested = Math.Clamp(lineCount, 1, 500);
        var charBudget = Math.Clamp(maxChars, 256, 10_000);

        var sb = new StringBuilder();
        var returned = 0;
        // Starts one index before the first requested line, meaning nothing returned yet.
        var lastLineIndex = start - 2;
        for (var i = start - 1; i < total && returned < requested; i++)
        {
            var line = $"{i + 1}: {lines[i]}";
            var sep = returned == 0 ? 0 : 1;
            if (returned > 0 && sb.Length + sep + line.Length > charBudget)
                break;
            // A single first line wider than the budget is cut to the budget rather than returning
            // nothing, and it still counts as one returned line.
            if (returned == 0 && line.Length > charBudget)
            {
                sb.Append(line[..charBudget]);
                returned = 1;
                lastLineIndex = i;
                break;
            }

            if (returned > 0) sb.Append('\n');
            sb.Append(line);
            returned++;
            lastLineIndex = i;
        }

        var truncated = total > 0 && lastLineIndex < total - 1;
        return new ToolOutputSliceResult(
            record.OutputId,
            record.ToolId,
            total,
            record.TotalChars,
            start,
            returned,
            truncated,
            sb.ToString());
    }

    public static ToolOutputSearchResult BuildSearch(
        ToolOutputSpillRecord record,
        string[] lines,
        string pattern,
        bool regex,
        int maxMatches,
        int contextLines)
    {
        if (string.IsNullOrEmpty(pattern))
            throw new ArgumentException("Search pattern is required.", nameof(pattern));

        var limit = Math.Clamp(maxMatches, 1, 200);
        var context = Math.Clamp(contextLines, 0, 5);
        Regex? rx = null;
        if (regex)
        {
            // An invalid pattern makes this constructor throw ArgumentException before any line is
            // scanned.
            rx = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, RegexTimeout);
        }

        var matchedIndexes = new List<int>();
        var totalMatches = 0;
        var matchesTruncated = false;
        // Every hit is counted in totalMatches, but only the first limit line indexes are kept for
        // output.
        for (var i = 0; i < lines.Length; i++)
        {
            var hit = rx is not null
                ? rx.IsMatch(lines[i])
                : lines[i].Contains(pattern, StringComparison.OrdinalIgnoreCase);
            if (!hit) continue;
            totalMatches++;
            if (matchedIndexes.Count < limit)
                matchedIndexes.Add(i);
            else
                matchesTruncated = true;
        }

        // The sorted set merges overlapping context windows and keeps lines in file order.
        // Example: hits at indexes 3 and 5 with context 1 include indexes 2 through 6 once each.
        var include = new SortedSet<int>();
        foreach (var idx in matchedIndexes)
        {
            var start = Math.Max(0, idx - context);
            var end = Math.Min(lines.Length - 1, idx + context);
            for (var j = start; j <= end; j++)
                include.Add(j);
        }

        const int bodyCharCap = 10_000;
        var results = new List<ToolOutputSearchMatch>(include.Count);
        var runningChars = 0;
        foreach (var i in include)
        {
            var raw = lines[i];
            // Each emitted line is capped at 500 characters, and each one is charged its length
            // plus 16 against the 10,000 body cap; the first line always fits.
            if (raw.Length > 500)
                raw = raw[..500] + "...";
            if (results.Count > 0 && runningChars + raw.Length + 16 > bodyCharCap)
            {
                matchesTruncated = true;
                break;
            }

            // Context lines are returned the same way as matching lines, with their 1-based
            // number.
            results.Add(new ToolOutputSearchMatch(i + 1, raw));
            runningChars += raw.Length + 16;
        }

        return new ToolOutputSearchResult(record.OutputId, pattern, totalMatches, matchesTruncated, results);
    }

    /// <summary>
    /// Accepts only non-blank ids of at most 64 ASCII letters, digits, '-' or '_'; ids made by
    /// StoreCore ("out_" plus 12 hex digits) always pass.
    /// </summary>
    public static bool IsSafeOutputId(string? outputId)
    {
        if (string.IsNullOrWhiteSpace(outputId) || outputId.Length > 64) return false;
        foreach (var c in outputId)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return false;
        }

        return true;
    }

    /// <summary>
    /// Binary search for the longest character prefix whose UTF-8 size fits. Rounding mid up
    /// guarantees low advances and the loop ends. Example: "héllo" with maxBytes 2 gives prefix 1
    /// at 1 byte and prefix 2 at 3 bytes, so "h" is kept.
    /// </summary>
    private static string TruncateUtf8Chars(string text, int maxBytes)
    {
        var low = 0;
        var high = text.Length;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            var bytes = Encoding.UTF8.GetByteCount(text.AsSpan(0, mid));
            if (bytes <= maxBytes) low = mid;
            else high = mid - 1;
        }

        return text[..low];
    }
}

public static class ToolOutputSpillFormatter
{
    /// <summary>
    /// Scrubs and clamps the content with the same options as the store, then formats it.
    /// </summary>
    public static string FormatSpilledPreview(
        ToolOutputSpillRecord record,
        string content,
        ToolOutputSpillOptions options)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(options);
        var safe = ToolOutputSpillHelpers.ScrubAndClamp(content, options.MaxBytesPerOutput);
        return FormatSpilledPreviewFromScrubbed(record, safe, options);
    }

    /// <summary>
    /// Expects text already passed through ScrubAndClamp; nothing here scrubs it again.
    /// </summary>
    public static string FormatSpilledPreviewFromScrubbed(
        ToolOutputSpillRecord record,
        string scrubbedContent,
        ToolOutputSpillOptions options)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(options);
        var safe = scrubbedContent ?? string.Empty;

        // Math.Max keeps each upper bound at or above its lower bound, so Math.Clamp never throws.
        // The head is at least 200 characters, and the tail is limited to what lies past the head,
        // so the two never overlap. Example: 1,000 characters with head 300 and tail 900 clamp the
        // tail to 700; 150 characters give the whole text as head and an empty tail.
        var headChars = Math.Clamp(options.PreviewHeadChars, 200, Math.Max(200, safe.Length));
        var tailChars = Math.Clamp(options.PreviewTailChars, 0, Math.Max(0, safe.Length - headChars));
        var head = safe[..Math.Min(headChars, safe.Length)];
        var tail = tailChars > 0 && safe.Length > headChars
            ? safe[^tailChars..]
            : string.Empty;

        JsonNode payload = new JsonObject
        {
            ["spilled"] = true,
            ["outputId"] = record.OutputId,
            ["tool"] = record.ToolId,
            ["totalChars"] = record.TotalChars,
            ["totalLines"] = record.TotalLines,
            ["head"] = head,
            ["tail"] = tail,
            ["hint"] = $"Full output ({record.TotalLines} lines, {record.TotalChars} chars) stored outside active context under '{record.OutputId}'. " +
                       "Use context.inspect_output with mode='slice' (startLine, lineCount) or mode='search' (pattern) instead of re-running the command.",
        };
        return payload.ToJsonString();
    }
}

public sealed class InMemoryToolOutputSpillStore : IToolOutputSpillStore
{
    private readonly ToolOutputSpillOptions _options;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, ConversationBucket> _conversations;

    /// <summary>
    /// Null options fall back to defaults and a null clock to the system clock; conversation ids
    /// are compared ordinally, so they are case-sensitive.
    /// </summary>
    public InMemoryToolOutputSpillStore(ToolOutputSpillOptions? options = null, TimeProvider? time = null)
    {
        _options = options ?? new ToolOutputSpillOptions();
        _time = time ?? TimeProvider.System;
        _conversations = new ConcurrentDictionary<string, ConversationBucket>(StringComparer.Ordinal);
    }

    public ToolOutputSpillOptions Options => _options;

    public ToolOutputSpillRecord Store(string conversationId, string toolId, string rawOutput)
        => StoreCore(conversationId, toolId, rawOutput).record;

    /// <summary>
    /// Reuses the scrubbed text from StoreCore, so the preview and the stored copy come from one
    /// scrub.
    /// </summary>
    public (ToolOutputSpillRecord Record, string Preview) StoreWithPreview(
        string conversationId,
        string toolId,
        string rawOutput)
    {
        var (record, scrubbed) = StoreCore(conversationId, toolId, rawOutput);
        return (record, ToolOutputSpillFormatter.FormatSpilledPreviewFromScrubbed(record, scrubbed, _options));
    }

    private (ToolOutputSpillRecord record, string scrubbed) StoreCore(
        string conversationId,
        string toolId,
        string rawOutput)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));

        // Blank tool ids are stored as "tool".
        var normalizedTool = string.IsNullOrWhiteSpace(toolId) ? "tool" : toolId.Trim();
        var content = ToolOutputSpillHelpers.ScrubAndClamp(rawOutput, _options.MaxBytesPerOutput);
        var lines = ToolOutputSpillHelpers.SplitLines(content);
        var outputId = "out_" + Guid.NewGuid().ToString("N")[..12];
        // TotalChars counts UTF-16 characters of the scrubbed, clamped text, not the raw output.
        var record = new ToolOutputSpillRecord(outputId, conversationId, normalizedTool, content.Length, lines.Length, _time.GetUtcNow());
        var entry = new Entry(record, content, lines);

        var bucket = _conversations.GetOrAdd(conversationId, _ => new ConversationBucket());
        // The bucket's collections are not thread-safe, so every read and write of them happens
        // under Gate.
        lock (bucket.Gate)
        {
            PruneBucketLocked(bucket);
            var node = bucket.Order.AddLast(entry);
            bucket.ById[outputId] = node;
            // A configured limit of zero or less still keeps the newest entry.
            var max = Math.Max(1, _options.MaxOutputsPerConversation);
            while (bucket.Order.Count > max)
            {
                var oldest = bucket.Order.First;
                if (oldest is null) break;
                bucket.ById.Remove(oldest.Value.Record.OutputId);
                bucket.Order.RemoveFirst();
            }
        }

        return (record, content);
    }

    public ToolOutputSliceResult? Slice(
        string conversationId,
        string outputId,
        int startLine = 1,
        int lineCount = 120,
        int maxChars = 10_000)
    {
        var entry = Find(conversationId, outputId);
        return entry is null
            ? null
            : ToolOutputSpillHelpers.BuildSlice(entry.Record, entry.Lines, startLine, lineCount, maxChars);
    }

    public ToolOutputSearchResult? Search(
        string conversationId,
        string outputId,
        string pattern,
        bool regex = false,
        int maxMatches = 50,
        int contextLines = 1)
    {
        var entry = Find(conversationId, outputId);
        return entry is null
            ? null
            : ToolOutputSpillHelpers.BuildSearch(entry.Record, entry.Lines, pattern, regex, maxMatches, contextLines);
    }

    /// <summary>
    /// Returns a snapshot array, newest first, after age pruning; unknown or blank conversations
    /// give an empty list.
    /// </summary>
    public IReadOnlyList<ToolOutputSpillRecord> List(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId) || !_conversations.TryGetValue(conversationId, out var bucket))
            return Array.Empty<ToolOutputSpillRecord>();

        lock (bucket.Gate)
        {
            PruneBucketLocked(bucket);
            return bucket.Order.Select(e => e.Record).OrderByDescending(r => r.CreatedUtc).ToArray();
        }
    }

    /// <summary>
    /// Drops the whole bucket at once, so all its outputs stop resolving.
    /// </summary>
    public void ClearConversation(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId)) return;
        _conversations.TryRemove(conversationId, out _);
    }

    /// <summary>
    /// Returns null for a blank conversation, an id that fails IsSafeOutputId, an unknown
    /// conversation, or an entry already pruned or evicted.
    /// </summary>
    private Entry? Find(string conversationId, string outputId)
    {
        if (string.IsNullOrWhiteSpace(conversationId) || !ToolOutputSpillHelpers.IsSafeOutputId(outputId))
            return null;
        if (!_conversations.TryGetValue(conversationId, out var bucket)) return null;
        lock (bucket.Gate)
        {
            PruneBucketLocked(bucket);
            return bucket.ById.TryGetValue(outputId, out var node) ? node.Value : null;
        }
    }

    /// <summary>
    /// Caller must hold bucket.Gate. Pruning runs only on store, list and lookup, never on a timer.
    /// It walks from the oldest end and stops at the first entry not older than the cutoff; a
    /// MaxRetainedAge of zero or less turns age pruning off.
    /// </summary>
    private void PruneBucketLocked(ConversationBucket bucket)
    {
        if (_options.MaxRetainedAge <= TimeSpan.Zero) return;
        var cutoff = _time.GetUtcNow() - _options.MaxRetainedAge;
        while (bucket.Order.First is { } first && first.Value.Record.CreatedUtc < cutoff)
        {
            bucket.ById.Remove(first.Value.Record.OutputId);
            bucket.Order.RemoveFirst();
        }
    }

    private sealed record Entry(
        ToolOutputSpillRecord Record,
        string Content,
        string[] Lines);

    /// <summary>
    /// Order keeps entries oldest first for pruning and eviction; ById maps each id to its node, so
    /// lookup and removal need no scan.
    /// </summary>
    private sealed class ConversationBucket
    {
        public readonly object Gate = new();
        public readonly LinkedList<Entry> Order = new();
        public readonly Dictionary<string, LinkedListNode<Entry>> ById = new(StringComparer.Ordinal);
    }
}
