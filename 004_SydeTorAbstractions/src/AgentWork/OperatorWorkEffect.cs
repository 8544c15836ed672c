/*
 * Immutable record of four string identifiers; records compare equal when all four match.
 */
namespace SydeTor.Abstractions.AgentWork;

public sealed record OperatorWorkEffect(string ToolId, string EffectId, string TargetId, string SideEffect);
