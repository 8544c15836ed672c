using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Base type for every event yielded by the streaming agent chat API.</summary>
public abstract record AgentChatEvent;

/// <summary>One bounded usage observation. Cost is intentionally absent.</summary>
public sealed record UsageReportedEvent(
    string Provider,
    string Model,
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens = 0) : AgentChatEvent
{
    public bool Estimated { get; init; }

    /// <summary>
    /// Negative provider counts are clamped to zero. A missing reported model falls back to
    /// "configured:" plus the configured model name, which keeps it distinct from a
    /// provider-reported name.
    /// </summary>
    public static UsageReportedEvent FromResponse(ChatToolUseResponse response, ChatUsage usage) =>
        new(
            response.Provider,
            response.ReportedModel ?? "configured:" + response.Model,
            Math.Max(0, usage.InputTokens),
            Math.Max(0, usage.OutputTokens),
            Math.Max(0, usage.CachedInputTokens))
        {
            Estimated = usage.Estimated,
        };
}
