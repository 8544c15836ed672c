using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.Security;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Continual;

/// <summary>Input to one bounded continuation against an already claimed durable objective.</summary>
public sealed record ContinualObjectiveExecutionRequest(
    ContinualObjectiveSnapshot Objective,
    string ContinuationPrompt,
    string LeaseToken);

/// <summary>Result of one continuation. It is transient evidence for the orchestrator to consume.</summary>
public sealed record ContinualObjectiveExecutionResult(
    string FinalOutput,
    bool TurnErrored = false,
    string? Error = null,
    bool CompletionVerifiedByExecutor = false,
    bool FailureIsTerminal = false,
    bool AwaitingOwnedWork = false)
{
    /// <summary>
    /// Host-derived progress evidence. Unlike the raw transport completion flags, this is what may
    /// reset the attempt budget.
    /// </summary>
    [JsonIgnore]
    public bool VerifiedHostProgress { get; init; }

    /// <summary>
    /// True only for constructively restartable work that needs operator attention. Deterministic
    /// refusals, unknown/live side effects, and user clarification remain false and must not consume
    /// restart budget or reopen an active-key permission.
    /// </summary>
    public bool FailureRequiresAttention { get; init; }
}

/// <summary>Selects the executor for an objective without coupling it to one worker runtime.</summary>
public interface IContinualObjectiveExecutorRegistry
{
    IContinualObjectiveExecutor? Get(string? executorKey);
}

internal sealed class ContinualObjectiveExecutorRegistry : IContinualObjectiveExecutorRegistry
{
    private readonly IReadOnlyDictionary<string, IContinualObjectiveExecutor> _executors;

    public ContinualObjectiveExecutorRegistry(IEnumerable<IContinualObjectiveExecutor> executors)
    {
        // OrdinalIgnoreCase gives culture-independent, case-insensitive key matching.
        var map = new Dictionary<string, IContinualObjectiveExecutor>(StringComparer.OrdinalIgnoreCase);
        foreach (var executor in executors)
        {
            // Get treats a blank key as "no executor", so an executor registered under one could
            // never be selected; it is rejected here at construction instead.
            if (string.IsNullOrWhiteSpace(executor.ExecutorKey))
                throw new InvalidOperationException($"{executor.GetType().FullName} has an empty continual executor key.");
            // Keys are trimmed before insertion and compared case-insensitively, so "Codex" and "
            // codex " collide and throw here. The message shows the key as supplied, untrimmed.
            if (!map.TryAdd(executor.ExecutorKey.Trim(), executor))
                throw new InvalidOperationException($"Duplicate continual executor key '{executor.ExecutorKey}'.");
        }
        _executors = map;
    }

    /// <summary>
    /// The lookup trims the same way registration does, so a padded key still resolves. A null or
    /// blank key returns null without any lookup.
    /// </summary>
    public IContinualObjectiveExecutor? Get(string? executorKey)
        => string.IsNullOrWhiteSpace(executorKey) ? null : _executors.GetValueOrDefault(executorKey.Trim());
}

public enum ContinualObjectiveActivityKind
{
    ModelThinking,      // a model call is in flight, possibly buffered (extended thinking / codex reasoning)
    ModelStreaming,     // reply tokens are being produced
    ToolRunning,        // a skill handler is executing
    ToolCompleted,      // a skill handler returned
    ToolFailed,         // a skill handler threw or returned an error result
    Progress,           // a long-running operation self-reported a fraction (determinate progress)
    Checkpoint,         // a durable receipt/lineage step was persisted
    Started,
    Stopped,
    StatusChanged,
    Error,
    LeaseHeartbeat,
    ToolStarted,
    ToolProgress,
}

/// <summary>
/// A transient, fire-and-forget telemetry event about an objective's in-flight execution.
/// Never persisted, never re-sent, never used as control flow.
/// </summary>
public sealed record ContinualObjectiveActivity(
    Guid ObjectiveId,
    string PartitionKey,
    string Surface,
    ContinualObjectiveActivityKind Kind,
    /// <summary>Short human-readable label ("thinking", "writing memory").</summary>
    string Description,
    DateTimeOffset AtUtc,
    /// <summary>Longer free-form detail, such as a short tool result preview.</summary>
    string? Detail = null,
    string? ToolCallId = null,
    string? ToolName = null,
    /// <summary>0..1 fraction when <see cref="Kind"/> is <see cref="ContinualObjectiveActivityKind.Progress"/>.</summary>
    double? Fraction = null,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Transport for the live activity stream. Publish is best-effort.
/// </summary>
public interface IContinualObjectiveActivitySink
{
    Task PublishAsync(ContinualObjectiveActivity activity, CancellationToken ct = default);
}

/// <summary>
/// Used when no live stream is wired. It discards every event and completes at once.
/// </summary>
internal sealed class NullContinualObjectiveActivitySink : IContinualObjectiveActivitySink
{
    public Task PublishAsync(ContinualObjectiveActivity activity, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>
/// Scrubs credentials from a free-form string with <see cref="CredentialPatterns.Scrub"/> and
/// truncates the result for safe display/storage.
/// </summary>
public sealed class CredentialScrubbingContinualObjectiveTextSanitizer : IContinualObjectiveTextSanitizer
{
    public string? Sanitize(string? value, int maximumLength)
    {
        // Blank input returns null before maximumLength is checked, so a non-positive limit only
        // throws for non-blank text.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (maximumLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        // Scrubbing runs on the full text before truncation, so a credential is matched whole.
        // Cutting first could leave a fragment the pattern no longer recognises.
        var redacted = CredentialPatterns.Scrub(value, "[redacted]");
        // The suffix is appended after the cut, so output can exceed maximumLength by its 13
        // characters. With maximumLength 10, a 50-character input yields 23 characters.
        return redacted.Length <= maximumLength ? redacted : redacted[..maximumLength] + " …[truncated]";
    }
}

/// <summary>Bounded host-authored prompt reconstructing progress without reading model memory.</summary>
public sealed class ContinualObjectiveContinuationPromptBuilder : IContinualObjectiveContinuationPromptBuilder
{
    public string Build(ContinualObjectiveSnapshot objective)
    {
        ArgumentNullException.ThrowIfNull(objective);
        // Only the 20 most recent receipts are listed, in their stored order, with each result
        // capped at 500 characters. Receipts outside the current scope keep their tool name and
        // state, but their result text is replaced.
        var receipts = objective.Receipts.Count == 0
            ? "No saved tool receipts."
            : string.Join("\n", objective.Receipts.TakeLast(20).Select(receipt =>
                $"- {receipt.ToolName}: {(receipt.State == ContinualToolReceiptState.Started ? "STARTED; OUTCOME UNKNOWN" : receipt.IsError ? "ERROR" : "ok")}; " +
                $"side-effect={receipt.SideEffect}; result={(!MissionSteeringPolicy.CanUseReceiptContent(objective, receipt) ? "Prior-scope content omitted; retain the operation identity and revalidate current permitted evidence." : Truncate(receipt.Result, 500))}"));
        // Only task corrections are included. With none, the section heading is followed by an
        // empty line.
        var steering = string.Join("\n", objective.SteeringHistory
            .Where(s => s.Kind == AgentSteeringKind.TaskCorrection)
            .Select(s => $"- Update {s.Sequence}: {s.Message}"));
        // This line is added only after at least one continuation in a row made no accepted
        // progress.
        var barrier = objective.ConsecutiveNoProgress > 0
            ? $"The last {objective.ConsecutiveNoProgress} continuation(s) ended without accepted progress. Use a materially different strategy."
            : string.Empty;
        // Objective text is capped at 5000 characters only when there is no mission. Mission
        // objectives are passed in full.
        var objectiveSection = ContinualObjectivePromptEnvelope.FormatOriginalObjectiveSection(
            objective.Mission is null
                ? Truncate(objective.ObjectiveText, 5000)
                : objective.ObjectiveText);
        return $"""
Continue the durable objective below. A prior model turn ending did not prove completion, so the host kept the objective active.

{objectiveSection}

## Subsequent user task corrections (ordered; later corrections refine earlier work)
{steering}

## Current host reminder constraints
{(objective.Mission is null ? "None." : JsonSerializer.Serialize(new { dueDate = objective.Mission.ReminderDueDate, dueAtUtc = objective.Mission.ReminderDueAtUtc, timeZone = objective.Mission.ReminderTimeZoneId }))}
A date-only reminder remains a local calendar date in its recorded time zone; do not invent a time or reinterpret it as the mission execution deadline.

## Why it remains active
{Truncate(objective.LastFailure ?? objective.ContinuationFeedback, 2000)}
{barrier}

## Host acceptance criteria (immutable for this assignment)
{(objective.Mission is null ? "Use the assigned objective." : JsonSerializer.Serialize(MissionVerification.Criteria(objective)))}

## Last output
{Truncate(objective.LastOutput, 4000)}

## Saved tool receipts
{receipts}

Resume from actual current state. A successful or outcome-unknown write/send/exec receipt means the side effect may already have happened: verify it and continue with missing steps instead of blindly repeating it. If one approach failed, inspect the failure, repair it, or use another available capability. Do the work now; do not merely promise a future cycle. Ask the user only for a fact, credential, decision, physical action, or authority that truly cannot be obtained or inferred from the objective and available tools.
""";
    }

    /// <summary>
    /// Null or blank input renders as "(none)", so no prompt section is left empty. Longer text is
    /// cut to max characters, and the suffix is added beyond that.
    /// </summary>
    private static string Truncate(string? value, int max) =>
        string.IsNullOrWhiteSpace(value)
            ? "(none)"
            : value.Length <= max ? value : value[..max] + " …[truncated]";
}
