using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Stream event of a tool call the provider hands over while the response is still streaming; the
/// engine may run it before the response ends.
/// </summary>
public sealed record NativeAsyncToolReadyEvent(ToolUsePart Call) : ToolUseStreamEvent;
