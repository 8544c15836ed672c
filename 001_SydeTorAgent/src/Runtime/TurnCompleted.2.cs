namespace SydeTor.Agent.Runtime;

/// <summary>
/// Turn-terminator event: terminal success. Emitted by ITurnEventMapper when the runner's
/// FinishedEvent is observed.
/// </summary>
public sealed record TurnCompleted(string TurnId, string FinalText, TimeSpan Duration) : TurnEvent(TurnId);
