namespace SydeTor.Agent.Business;

/// <summary>Where a piece of business evidence came from. Unknown is the default and carries no provenance.</summary>
public enum BusinessEvidenceOrigin
{
    Unknown,
    SeededWorldEvent,
    InjectedWorldEvent,
    ObservedInbound,
    AgentOutput,
}
