using System;
using System.Collections.Generic;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Interactions;

/// <summary>
/// Captured steering target carried inside an interaction request.
/// </summary>
public sealed record CapturedSteeringTarget(
    string? StreamTurnId,
    Guid? MissionId,
    int? ConstraintRevision)
{
    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public AgentSteeringKind Kind { get; init; }

    /// <summary>
    /// Not a constructor parameter; stays null unless set in an initializer.
    /// </summary>
    public IReadOnlyList<Guid> AccountIds { get; init; }
}
