namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Heartbeat emitted while waiting on a long model request.
/// </summary>
public sealed record ModelInferenceProgressEvent(string Message) : ToolUseStreamEvent;
