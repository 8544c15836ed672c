/*
 * Holds one tool call's outcome; all defaults describe a dispatched, verified, non-error call with
 * no output.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// OutcomeUncertain's null stays distinct from an explicit false.
/// </summary>
public sealed record CrystalToolExecutionResult(
    JsonNode? StructuredContent = null,
    JsonArray? McpContent = null,
    string? RawText = null,
    int? ExitCode = null,
    bool IsError = false,
    bool WasDispatched = true,
    bool HostCompletionVerified = true,
    bool? OutcomeUncertain = null,
    bool TimedOut = false,
    string? FailureMessage = null,
    AgentProcedureVerification? EffectInspection = null);
