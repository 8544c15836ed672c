namespace SydeTor.Abstractions.Llm;

/// <summary>One tool call a worker made, as its auditor sees it.</summary>
public sealed record WorkerToolObservation(
    string CallId,
    string ToolName,
    string? InputJson,
    string Result,
    bool IsError,
    bool WasDispatched,
    bool LocalProcessCompleted,
    DateTimeOffset ObservedAtUtc);
