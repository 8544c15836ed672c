namespace SydeTor.Agent.BusinessScenarios;

/// <summary>Status of a simulated delivery.</summary>
public enum SimulatedDeliveryStatus
{
}
