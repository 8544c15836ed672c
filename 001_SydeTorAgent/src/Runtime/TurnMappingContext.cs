namespace SydeTor.Agent.Runtime;

/// <summary>
/// Per-turn correlation context carrying the turn ID, the profile and the
/// turn start time.
/// </summary>
public sealed record TurnMappingContext(
    string TurnId,
    Guid ProfileId,
    string ProfileName,
    DateTime TurnStartUtc);
