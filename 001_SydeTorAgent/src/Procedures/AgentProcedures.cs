/*
 * Declares records that carry import outcomes, commit results, leases, jobs and observed tool
 * calls between parts of the agent runtime. They hold no behaviour and compare by value, so two
 * leases wrapping the same Guid are equal. The JsonObject members can still be changed in place
 * even though the records themselves are immutable.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Procedures;
/// <summary>Bundled crystal import outcome.</summary>
public sealed record CrystalImportResult(
    bool Succeeded,
    Guid? RevisionId,
    long HistoryVersion,
    string FailureCode,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> QueriedEnvVars);
/// <summary>
/// Holds one flag saying whether learning was accepted when a terminal procedure was committed.
/// </summary>
public sealed record AgentProcedureTerminalCommitResult(bool LearningAccepted);
/// <summary>Opaque capability identifying a terminal procedure lease.</summary>
public readonly record struct AgentProcedureTerminalStageLease(Guid Value);
/// <summary>Composition snapshot of the procedure context and its tool fingerprint.</summary>
public sealed record AgentProcedureCurrentAuthority(AgentProcedureContext Context, string ToolFingerprint);
/// <summary>One procedure job record.</summary>
public sealed record AgentProcedureJob(string AgentId, string TaskId, string Definition, JsonObject Inputs);

/// <summary>A model-issued tool invocation, including denied user-permission attempts.</summary>
public sealed record AgentObservedToolCall(
    string ToolId,
    ToolSideEffect? SideEffect,
    JsonObject Arguments,
    string Result,
    bool IsError,
    bool WasDispatched,
    bool PermissionDeniedByUser);
