namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// The execution target this task tree reports model charges against, passed
/// to tool invocations as ambient state exactly like the work context: the
/// store plus the task that owns the accountability root. Captured as a value
/// so tool-executor parallelism copies the same binding per invocation while
/// serial pipeline stages stay isolated from one another.
/// </summary>
public sealed record TaskModelBudgetBinding(
    ITaskModelBudgetStore Store,
    string TaskId);
