namespace SydeTor.Abstractions.Budgets;

/// <summary>Task-tree budget scope consumed by the routed chat client.</summary>
public static class TaskModelBudgetScope
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, but a value set inside a child
    /// never flows back out to the caller.
    /// </summary>
    private static readonly AsyncLocal<TaskModelBudgetBinding?> Slot = new();

    /// <summary>Ambient binding for the current tool invocation, if any.</summary>
    public static TaskModelBudgetBinding? Current => Slot.Value;

    /// <summary>
    /// Enters a binding for the current asynchronous tool invocation only.
    /// Disposing restores the binding that was current before.
    /// </summary>
    public static IDisposable Enter(ITaskModelBudgetStore store, string taskId)
    {
        // Captured before any change, so disposing restores the outer binding even when no new
        // binding was entered.
        var previous = Slot.Value;
        // A null store or empty task id leaves the outer binding current; the returned scope is
        // still safe to dispose.
        if (store is not null && !string.IsNullOrEmpty(taskId))
            Slot.Value = new TaskModelBudgetBinding(store, taskId);
        return new Restore(previous);
    }

    /// <summary>
    /// Whether the current accountability root has a durable shared cap. An
    /// unbound worker is never capped.
    /// </summary>
    public static async Task<bool> IsCappedAsync(CancellationToken ct)
    {
        var binding = Current;
        // An unbound worker answers false without reading any store.
        return binding is not null &&
               (await binding.Store.ReadBudgetAsync(binding.TaskId, ct)
                   .ConfigureAwait(false)).LimitUsd.HasValue;
    }

    private sealed class Restore(TaskModelBudgetBinding? previous) : IDisposable
    {
        public void Dispose() => Slot.Value = previous;
    }
}
