/*
 * Turn event recording that a turn was abandoned, with a reason.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Runtime;

public sealed record TurnAbandoned(string TurnId, string Reason) : TurnEvent(TurnId);
