namespace SydeTor.Agent.Runtime;

/// <summary>Terminality selected by the capability that owns an external action's evidence.</summary>
public sealed record HostToolCompletionDecision(bool Completed, string Detail);
