namespace SydeTor.Agent.Interactions;

/// <summary>A detail the agent inferred, shown pre-filled for the owner to confirm or change.</summary>
public sealed record SetupInferredDetail(string Name, string Value, string? Label = null);
