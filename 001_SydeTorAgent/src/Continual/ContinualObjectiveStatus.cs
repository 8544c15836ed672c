namespace SydeTor.Agent.Continual;

/// <summary>
/// Durable status of a continual objective. InProgress is the status a new objective starts in;
/// Idle is what a stop leaves behind.
/// </summary>
public enum ContinualObjectiveStatus
{
    InProgress,
    Idle,
    RetryScheduled,
    AttentionRequired,
    VerificationPending,
    Uncertain,
    WaitingForInput,
    Paused,
    DeliveryBlocked,
    Completed,
    Failed,
    Cancelled,
    Stopped,
    Active,
    NotStarted,
    Running,
    Blocked,
    AwaitingHuman,
    ExternalBlocked,
}
