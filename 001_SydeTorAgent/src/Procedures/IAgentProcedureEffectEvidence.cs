/*
 * Extends the tool execution evidence contract with one flag, OutcomeUncertain, so procedure code
 * can tell when a dispatched effect's result is not known.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// The runtime's proved, independently observable evidence for one dispatched effect.
/// No accessor is a model assertion; absent values mean the runtime has no safe proof.
/// Defined here (not on the host) so procedure-layer code never references a host type.
/// </summary>
public interface IAgentProcedureEffectEvidence : IToolExecutionEvidence
{
    bool OutcomeUncertain { get; }
}
