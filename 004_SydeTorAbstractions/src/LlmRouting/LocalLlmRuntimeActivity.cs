namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Work the local runtime does outside the request queue, such as pulling a model, shown while it
/// runs; ILocalLlmRuntimeManager.TrackActivity starts it and disposing the result ends it.
/// </summary>
public sealed record LocalLlmRuntimeActivity(
    string ProviderName,
    string Model,
    LocalLlmWorkloadKind Workload,
    LocalLlmRuntimeActivityKind Kind,
    string Description,
    DateTimeOffset StartedAtUtc);
