namespace SydeTor.Agent.Interactions;

/// <summary>Position in a partition's change feed; the default (0) reads the feed from its start.</summary>
public readonly record struct InteractionRequestCursor(long Sequence);
