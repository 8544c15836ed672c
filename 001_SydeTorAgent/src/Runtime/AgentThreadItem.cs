/*
 * Record tying one turn event to its thread, turn, sequence number, kind and timestamp.
 */
namespace SydeTor.Agent.Runtime;

using System;

public sealed record AgentThreadItem(
    string ThreadId,
    Guid TurnId,
    string EventId,
    long Sequence,
    AgentThreadItemKind Kind,
    TurnEvent Event,
    DateTimeOffset CreatedUtc);
