namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Hands out exclusive use of the local model runtime. The lease is held for the whole local call
/// and disposing it lets the next queued request run.
/// </summary>
public interface ILocalLlmRuntimeManager
{
    Task<IDisposable> AcquireAsync(LocalLlmRuntimeRequest request, CancellationToken ct = default);

    /// <summary>Shows work done outside the queue until the result is disposed; a manager that shows none returns null.</summary>
    IDisposable? TrackActivity(LocalLlmRuntimeActivity activity) => null;
}

/// <summary>One request for the local runtime: which provider and model, and what kind of work.</summary>
public sealed record LocalLlmRuntimeRequest(
    string ProviderName,
    string Model,
    LlmCallContext? Context = null,
    LocalLlmWorkloadKind WorkloadKind = LocalLlmWorkloadKind.Text)
{
    public LocalLlmSchedulingClass SchedulingClass { get; init; } = LocalLlmSchedulingClass.Standard;

    /// <summary>How long the request may wait in the queue; null waits until cancelled.</summary>
    public TimeSpan? AdmissionTimeout { get; init; }

    public LlmInteractivity Interactivity => Context?.Interactivity ?? LlmInteractivity.Unspecified;
}
