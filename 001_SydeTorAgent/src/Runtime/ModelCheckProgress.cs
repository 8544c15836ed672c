using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>Progress through one model's small direct check battery.</summary>
public sealed record ModelCheckProgress(
    string TurnId,
    ModelScoutProgress Stage,
    int? CompletedChecks = null) : TurnEvent(TurnId);
