namespace SydeTor.Agent.Business;

/// <summary>Where one business opportunity stands; BusinessLifecycleRules holds the transitions.</summary>
public enum BusinessDisposition
{
    New,
    Assessing,
    NotNow,
    Qualified,
    Proposed,
    Declined,
    ConfirmedSale,
    Delivering,
    CustomerValueConfirmed,
    Retained,
    SupportOpen,
    Lost,
    Suppressed,
}
