namespace SydeTor.HarnessLearning;

/// <summary>
/// The durable learning record of one host: which preparation strategy is active, the model
/// environment it was measured in, and when the next run is due.
/// </summary>
public sealed record HarnessLearningState
{
    public string ActiveStrategy { get; init; } = StructuredPreparationContract.PlainStrategy;
    public string? EnvironmentHash { get; init; }
    public DateTimeOffset NextRunAt { get; init; } = DateTimeOffset.MinValue;
    public bool Paused { get; init; }
    public DateTimeOffset? RunStartedAt { get; init; }
    public string? WaitingReason { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
}
