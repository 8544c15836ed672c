/*
 * Holds only the three-way task class; Routine is 0 and so the default.
 */
namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>Semantic delegation class before an evidence profile is applied.</summary>
public enum DelegationTaskClass
{
    Routine,
    Difficult,
    Uncertain
}
