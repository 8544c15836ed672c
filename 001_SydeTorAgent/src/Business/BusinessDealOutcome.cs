namespace SydeTor.Agent.Business;

/// <summary>The deal result a disposition implies.</summary>
public enum BusinessDealOutcome
{
    Open,
    Won,
    Lost,
}
