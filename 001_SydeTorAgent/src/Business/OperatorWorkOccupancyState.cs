namespace SydeTor.Agent.Business;

/// <summary>State of existing occupied work. Unknown is the default and never admits a join.</summary>
public enum OperatorWorkOccupancyState
{
    Unknown,
    LiveLease,
    QuiescentRetained,
    UncertainEffect,
}
