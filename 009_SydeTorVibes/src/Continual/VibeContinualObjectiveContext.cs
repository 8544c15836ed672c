namespace SydeTor.Vibes.Continual;

/// <summary>The objective the current thread of work is anchored to; null when none.</summary>
public sealed record VibeContinualObjectiveContext(Guid? ObjectiveId);
