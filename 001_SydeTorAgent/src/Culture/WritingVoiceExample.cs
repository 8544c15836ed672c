namespace SydeTor.Agent.Culture;

/// <summary>One sent-mail excerpt kept as style reference.</summary>
public sealed record WritingVoiceExample(DateTimeOffset SentUtc, string? Subject, string? BodyExcerpt);
