namespace SydeTor.LlmRouting.Models;

/// <summary>The kind of failure one adaptive attempt ended with; None when it did not fail.</summary>
public enum AdaptiveFailure
{
    None,
    Unknown,
    Authentication,
    ModelUnavailable,
    RateLimited,
    Policy,
    Provider,
    MalformedOutput,
    TaskCriterion,
}
