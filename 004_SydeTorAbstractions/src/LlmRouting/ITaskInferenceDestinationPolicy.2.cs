namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// One privacy predicate for the task currently in ambient task-log scope.
/// Ambient is intentionally correct for this one consumer: route selection and
/// admission immediately consume the same synchronous task scope. Intent,
/// provider configuration, external-task mode, and catalog entries are read at
/// that consumption point, never from a stale caller-owned snapshot.
/// </summary>
public interface ITaskInferenceDestinationPolicy
{
    /// <summary>
    /// Intent and configuration are read at call time, so call this where the route is selected
    /// rather than caching the answer.
    /// </summary>
    Task<bool> RequiresLocalInferenceAsync(string? conversationId, CancellationToken ct);
}
