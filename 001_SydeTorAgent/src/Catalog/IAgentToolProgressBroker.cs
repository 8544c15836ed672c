namespace SydeTor.Agent.Catalog;

/// <summary>
/// Tracks in-flight tool calls, forwards their progress reports and lets the user cancel them.
/// </summary>
public interface IAgentToolProgressBroker
{
    /// <summary>Raised for every accepted progress update.</summary>
    event Action<ToolProgressUpdate>? Updated;

    /// <summary>Reports progress for a tracked tool call; ignored when the call is not tracked.</summary>
    void Report(string toolCallId, string status, double? fraction = null);

    /// <summary>Reports progress for the tool call in <see cref="ToolProgressContext.CurrentToolCallId"/>.</summary>
    void ReportCurrent(string status, double? fraction = null);

    /// <summary>Starts tracking a tool call; disposing the result stops tracking.</summary>
    IDisposable Track(
        string toolCallId,
        string toolName,
        CancellationTokenSource cancellation,
        TimeSpan silenceBudget);

    /// <summary>Cancels a tracked tool call on the user's behalf.</summary>
    bool Cancel(string toolCallId);

    /// <summary>Returns whether the user cancelled the given tool call.</summary>
    bool WasCancelledByUser(string toolCallId);

    /// <summary>Returns the latest progress update of a tracked tool call, or null.</summary>
    ToolProgressUpdate? TryGetLatest(string toolCallId);
}
