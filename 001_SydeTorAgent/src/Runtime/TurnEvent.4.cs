namespace SydeTor.Agent.Runtime;

/// <summary>
/// Discriminated event streamed by <see cref="AgentRuntime"/> during a turn — assistant
/// text, tool invocations, tool results, and the final completion signal. Used by the CLI
/// to pipe a run to stdout.
/// </summary>
public abstract record TurnEvent(string TurnId);

public sealed record AssistantTextDelta(string TurnId, string Text) : TurnEvent(TurnId);

/// <summary>
/// Argument values are nullable, so an argument passed as null stays in the map as a key with a
/// null value.
/// </summary>
public sealed record ToolInvoked(
    string TurnId,
    string ToolName,
    IReadOnlyDictionary<string, object?> Arguments) : TurnEvent(TurnId);

/// <summary>
/// OutputPreview may be a shortened form of the tool output, and OutputTruncated says whether it
/// was cut. DurationMs is a double, so sub-millisecond timings keep their fraction.
/// </summary>
public sealed record ToolResultReceived(
    string TurnId,
    string ToolName,
    double DurationMs,
    string OutputPreview,
    bool OutputTruncated) : TurnEvent(TurnId);

/// <summary>
/// ModelTurns and ToolInvocations are whole-turn totals, not per-response counts.
/// </summary>
public sealed record TurnCompleted(
    string TurnId,
    int ModelTurns,
    int ToolInvocations,
    string FinalText) : TurnEvent(TurnId);

/// <summary>
/// Ends a turn without a TurnCompleted, carrying only a free-text Reason.
/// </summary>
public sealed record TurnHalted(string TurnId, string Reason) : TurnEvent(TurnId);

/// <summary>
/// Policy refused a tool call — <c>shell_exec</c> denied by the allowlist, a path argument
/// outside <c>--allow-path</c>, etc. Carries the rule name and a short detail so the CLI
/// can show why it said no without the model having to second-guess the prompt.
/// </summary>
public sealed record ToolDenied(
    string TurnId,
    string ToolName,
    string Rule,
    string Reason) : TurnEvent(TurnId);

/// <summary>
/// Per-turn token + cost accounting for a model response.
/// <paramref name="CostUsd"/> is null when no price is known.
/// </summary>
public sealed record TurnUsageReported(
    string TurnId,
    string Provider,
    string Model,
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens = 0,
    decimal? CostUsd = null) : TurnEvent(TurnId);
