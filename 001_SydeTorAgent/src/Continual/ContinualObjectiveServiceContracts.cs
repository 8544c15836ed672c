/*
 * Declares the contracts for running a continual objective. A processor starts or joins, processes
 * and stops objectives by id and owner. Executors, each keyed by a string, run a request and push
 * tool receipts and progress through a reporter, and an execution control ties each objective id
 * to a cancellation source. Companion interfaces build continuation prompts, validate evidence
 * into a string, reconcile a request during recovery and cut text to a maximum length.
 */
namespace SydeTor.Agent.Continual;

public enum ContinualSideEffectClass
{
    /// <summary>
    /// Each value is set explicitly, so adding or reordering members does not change the number any
    /// member maps to. Unknown sits below zero, apart from the known classes, which count up from
    /// ReadOnly at 0.
    /// </summary>
    Unknown = -1,
    ReadOnly = 0,
    WritesLocal = 1,
    ExternalSend = 2,
    Destructive = 3,
    Exec = 4,
    /// <summary>Writes only execution bookkeeping, never a task resource.</summary>
    ExecutionMetadata = 5
}

public enum ContinualToolReceiptState { Started, Completed }

public enum CriterionOutcome { Pass, Fail, Inconclusive }

public enum CriterionValidationMethod { Receipt, JsonPostcondition, Semantic }

public interface IContinualObjectiveContinuationPromptBuilder
{
    string Build(ContinualObjectiveSnapshot objective);
}

public interface IContinualObjectiveEvidenceValidator
{
    Task<string> ValidateEvidenceAsync(ContinualObjectiveSnapshot objective, CancellationToken ct = default);
}

public interface IContinualObjectiveExecutionControl
{
    /// <summary>
    /// TryRegister reports its result as a bool. Release takes both the objective id and the
    /// CancellationTokenSource instance, not the id alone.
    /// </summary>
    bool TryRegister(Guid objectiveId, CancellationTokenSource cancellation);
    bool Cancel(Guid objectiveId);
    void Release(Guid objectiveId, CancellationTokenSource cancellation);
}

public interface IContinualObjectiveExecutionReporter
{
    Task ToolStartedAsync(ContinualToolReceipt receipt, CancellationToken ct = default);
    Task ToolCompletedAsync(ContinualToolReceipt receipt, CancellationToken ct = default);
    /// <summary>
    /// The fraction parameter is optional and defaults to null, so progress can be reported without
    /// a completion ratio. The sequence is a long supplied by the caller.
    /// </summary>
    Task ProgressAsync(long sequence, string toolName, string status,
        double? fraction = null, CancellationToken ct = default);
}

public interface IContinualObjectiveExecutor
{
    string ExecutorKey { get; }
    Task<ContinualObjectiveExecutionResult> ExecuteAsync(
        ContinualObjectiveExecutionRequest request, IContinualObjectiveExecutionReporter reporter,
        CancellationToken ct = default);
}

public interface IContinualObjectiveProcessor
{
    Task<ContinualObjectiveSnapshot> StartOrJoinAsync(ContinualObjectiveStart start, CancellationToken ct = default);
    Task<ContinualObjectiveProcessResult> ProcessAsync(Guid objectiveId, string ownerId, CancellationToken ct = default);
    Task<IReadOnlyList<ContinualObjectiveProcessResult>> ProcessDueAsync(string ownerId, CancellationToken ct = default);
    Task<bool> StopAsync(Guid objectiveId, string reason = "Stopped by the user.", CancellationToken ct = default);
}

public interface IContinualObjectiveRecovery
{
    Task ReconcileAsync(ContinualObjectiveExecutionRequest request, CancellationToken ct = default);
}

public interface IContinualObjectiveTextSanitizer
{
    string Sanitize(string value, int maximumLength);
}
