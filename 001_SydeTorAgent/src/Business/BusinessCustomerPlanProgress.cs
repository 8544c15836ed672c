namespace SydeTor.Agent.Business;

/// <summary>Progress of a saved customer-research plan.</summary>
public enum BusinessCustomerPlanProgress
{
}
