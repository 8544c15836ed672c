namespace SydeTor.Agent.Catalog;
/// <summary>Transient observation of a host tool's progress.</summary>
public sealed record ToolProgressUpdate(string ToolCallId, string ToolName, string Status, double? Fraction, DateTimeOffset At);
/// <summary>Async-local identifier of the tool call currently being run.</summary>
public static class ToolProgressContext
{
    /// <summary>
    /// Flows into awaited continuations and tasks started after it is set; values set inside them
    /// never flow back.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> CurrentCall = new();
    public static string? CurrentToolCallId { get => CurrentCall.Value; set => CurrentCall.Value = value; }
}
