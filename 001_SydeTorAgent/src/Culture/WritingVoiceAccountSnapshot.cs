/*
 * An immutable, init-only record of style statistics and sample lists for one account's sent mail;
 * every list defaults to empty except the recent examples.
 */
namespace SydeTor.Agent.Culture;

/// <summary>Learned writing habits of one account's sent mail, as WritingVoicePromptBuilder renders them.</summary>
public sealed record WritingVoiceAccountSnapshot
{
    public string? AccountLabel { get; init; }
    public int SampleCount { get; init; }
    public string? SummaryLine { get; init; }
    public IReadOnlyList<string> TopGreetings { get; init; } = [];
    public IReadOnlyList<string> TopSignOffs { get; init; } = [];
    public int MedianWordCount { get; init; }
    public double ExclamationRate { get; init; }
    public double EmDashRate { get; init; }
    public double LowercaseSentenceRate { get; init; }
    public double EmojiRate { get; init; }
    public IReadOnlyList<string> CommonPhrases { get; init; } = [];
    public IReadOnlyList<string> HedgeWords { get; init; } = [];
    /// <summary>
    /// Unlike the other lists, this one has no default, so when unset it is null rather than empty.
    /// </summary>
    public IReadOnlyList<WritingVoiceExample>? RecentExamples { get; init; }
}

