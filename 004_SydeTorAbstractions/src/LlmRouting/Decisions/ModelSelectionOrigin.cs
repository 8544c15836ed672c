namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Origin of the current bounded preference. Explicit user choice suppresses automatic
/// re-ranking; a handoff inherits the previously active value and must be assessed again.
/// </summary>
public enum ModelSelectionOrigin { Inherited, User, Decision, Handoff }
