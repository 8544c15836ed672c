namespace SydeTor.HarnessLearning;

/// <summary>A model's text with its measured tokens and cost; null when the call was not fully measured.</summary>
public sealed record LearningModelReply(string Text, long? Tokens, decimal? Cost);
