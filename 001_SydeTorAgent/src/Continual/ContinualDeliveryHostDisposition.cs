namespace SydeTor.Agent.Continual;

/// <summary>The host transition a delivered result asks for.</summary>
public enum ContinualDeliveryHostDisposition
{
    Unavailable,
    Completed,
    WaitingForInput,
}
