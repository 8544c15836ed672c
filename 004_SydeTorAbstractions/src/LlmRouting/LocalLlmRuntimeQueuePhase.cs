namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Low-cardinality runtime state for a local/private LLM request. Values
/// expose only the wait-versus-work phase; never queue depth or fairness state.
/// </summary>
public enum LocalLlmRuntimeQueuePhase
{
    WaitingInApp,
    WaitingForDevice,
    UsingModel
}
