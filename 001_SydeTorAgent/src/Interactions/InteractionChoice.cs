namespace SydeTor.Agent.Interactions;

/// <summary>
/// One answer offered by an interaction request; a completion names it by <see cref="Id"/>.
/// </summary>
public sealed record InteractionChoice(string Id, string Label, string? Description = null);
