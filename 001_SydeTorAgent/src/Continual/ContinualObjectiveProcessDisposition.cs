namespace SydeTor.Agent.Continual;

/// <summary>What one processing pass did with an objective.</summary>
public enum ContinualObjectiveProcessDisposition
{
    Processed,
    Busy,
    LeaseLost,
    Stopped,
}
