namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Closed local/metadata assessment of a task. RuntimeHost owns measurement
/// and classification; Reasoning owns no thresholds or provider choices.
/// </summary>
public enum DelegationTaskClass
{
    Routine,
    Difficult,
    Uncertain
}
