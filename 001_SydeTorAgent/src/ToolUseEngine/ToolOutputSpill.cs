/*
 * Declares the tuning settings, the record shapes returned for stored, sliced and searched tool
 * output, and the contract a spill store must meet. Store yields a record that Slice and Search
 * then address by conversation and output id, while List and ClearConversation work per
 * conversation. The default StoreWithPreview chains Store with the shared preview formatter, so
 * every implementation returns the same preview shape.
 */
namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Per-conversation raw tool output spill store with slice/search access.
/// This keeps large terminal/tool output available on disk while the model
/// context only shows a bounded preview plus exact follow-up retrieval.
/// </summary>
public sealed record ToolOutputSpillOptions
{
    /// <summary>
    /// Spilling is off unless a caller opts in.
    /// </summary>
    public bool Enabled { get; init; } = false;
    /// <summary>
    /// 12 * 1024 gives a threshold of 12,288 characters.
    /// </summary>
    public int SpillThresholdChars { get; init; } = 12 * 1024;
    public int PreviewHeadChars { get; init; } = 2400;
    public int PreviewTailChars { get; init; } = 1200;
    public int MaxOutputsPerConversation { get; init; } = 48;
    /// <summary>
    /// 4 * 1024 * 1024 caps each output at 4,194,304 bytes.
    /// </summary>
    public int MaxBytesPerOutput { get; init; } = 4 * 1024 * 1024;
    public TimeSpan MaxRetainedAge { get; init; } = TimeSpan.FromHours(24);
    public int MaxRetainedConversationDirectories { get; init; } = 64;
}

public sealed record ToolOutputSpillRecord(
    string OutputId,
    string ConversationId,
    string ToolId,
    int TotalChars,
    int TotalLines,
    DateTimeOffset CreatedUtc);

public sealed record ToolOutputSliceResult(
    string OutputId,
    string ToolId,
    int TotalLines,
    int TotalChars,
    int StartLine,
    int ReturnedLines,
    bool HasMore,
    string Content);

public sealed record ToolOutputSearchMatch(int LineNumber, string Line);

public sealed record ToolOutputSearchResult(
    string OutputId,
    string Pattern,
    int MatchCount,
    bool Truncated,
    IReadOnlyList<ToolOutputSearchMatch> Matches);

public interface IToolOutputSpillStore
{
    ToolOutputSpillOptions Options { get; }
    ToolOutputSpillRecord Store(string conversationId, string toolId, string rawOutput);
    ToolOutputSliceResult Slice(string conversationId, string outputId, int startLine = 1, int lineCount = 120, int maxChars = 10_000);
    ToolOutputSearchResult Search(string conversationId, string outputId, string pattern, bool regex = false, int maxMatches = 50, int contextLines = 1);
    IReadOnlyList<ToolOutputSpillRecord> List(string conversationId);
    void ClearConversation(string conversationId);
    (ToolOutputSpillRecord Record, string Preview) StoreWithPreview(string conversationId, string toolId, string rawOutput)
    {
        // Store runs first because the formatter needs the record it returns, together with the
        // same raw text and this store's Options.
        var record = Store(conversationId, toolId, rawOutput);
        return (record, ToolOutputSpillFormatter.FormatSpilledPreview(record, rawOutput, Options));
    }
}
