namespace SydeTor.Agent.Runtime;

/// <summary>
/// Turn-terminator event: terminal failure. Emitted by ITurnEventMapper when the
/// runner's ErroredEvent is observed.
/// </summary>
public sealed record TurnErrored(string TurnId, string Message, string? Details = null) : TurnEvent(TurnId);
