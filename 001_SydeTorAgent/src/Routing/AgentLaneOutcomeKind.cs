/*
 * Classifies how one lane attempt on a model route ended: a delivered answer, a refusal, partial
 * work, an unavailable route, exhausted limits, a stall or a plain failure.
 */
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Routing;

/// <summary>
/// Delivered is member 0, so a default-initialized outcome reads as Delivered; always set the kind
/// explicitly.
/// </summary>
public enum AgentLaneOutcomeKind
{
    /// <summary>The terminal completion explicitly answers the requested task.</summary>
    Delivered,

    /// <summary>The runtime proves the selected route cannot perform the request.</summary>
    Refused,

    /// <summary>The route produced useful work, but the request remains unresolved.</summary>
    PartialRefusal,

    /// <summary>No usable credential, brokered account or proven binding is available.</summary>
    RouteUnavailable,

    /// <summary>A bounded resource was exhausted before the task could finish.</summary>
    Exhausted,

    /// <summary>The model reached the runtime's bounded numbers of stalled-turn reissues.</summary>
    Stuck,

    /// <summary>The lane failed for a non-limit runtime reason.</summary>
    Failed,
}
