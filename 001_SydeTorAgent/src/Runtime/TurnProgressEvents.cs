namespace SydeTor.Agent.Runtime;

/// <summary>
/// Reports model-check progress during a turn.
/// </summary>
/// <param name="TurnId">Turn the progress belongs to.</param>
/// <param name="Stage">Current model-check progress stage.</param>
/// <param name="CompletedChecks">Count of completed checks, or null when not applicable.</param>
public sealed record ModelCheckProgress(
    string TurnId,
    SydeTor.Abstractions.LlmRouting.ModelScoutProgress Stage,
    int? CompletedChecks = null)
    : TurnEvent(TurnId);

/// <summary>Fires when the route of a turn switches.</summary>
/// <param name="TurnId">Turn that triggered the switch.</param>
/// <param name="Receipt">The route switch receipt.</param>
public sealed record TurnRouteSwitchChanged(
    string TurnId,
    RouteSwitchReceipt Receipt)
    : TurnEvent(TurnId);
