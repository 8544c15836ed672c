#pragma warning restore SA1200

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Ambient current-tool-call identity. A runner sets it around tool execution so a tool running
/// in-process can report progress to <see cref="IAgentToolProgressBroker.ReportCurrent"/> without
/// every skill method plumbing an explicit id. When it is null the broker no-ops cleanly.
/// </summary>
public static class ToolProgressContext
{
    /// <summary>
    /// AsyncLocal flows into awaited calls and child tasks, but a value set inside a child async
    /// flow does not become visible to its caller.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentCall = new();

    /// <summary>Gets or sets the active tool-call id visible to in-process tool code; null when none.</summary>
    public static string? CurrentToolCallId
    {
        get => CurrentCall.Value;
        set => CurrentCall.Value = value;
    }
}
