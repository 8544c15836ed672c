namespace SydeTor.Agent.BusinessScenarios;

/// <summary>Where a scenario event sits: seeded before the run, injected by a supplement, or produced by the agent.</summary>
public enum BusinessScenarioEventKind
{
    Seed,
    Injected,
    AgentOutput,
}
