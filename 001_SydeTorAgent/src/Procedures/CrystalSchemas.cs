using System.Text.Json.Nodes;
using SydeTor.LlmRouting;
using SydeTor.Skills;

namespace SydeTor.Agent.Procedures;

/// <summary>One evidence item inside <see cref="CrystalEvidenceEnvelope"/>.</summary>
/// <param name="StepId">Stable step identifier that produced this evidence.</param>
/// <param name="ToolId">The tool that ran.</param>
/// <param name="Result">The tool's result JSON node.</param>
public sealed record CrystalEvidenceItem(string StepId, string ToolId, JsonNode Result);

/// <summary>Evidence envelope — emitted by Execute after the tool/LLM steps ran.</summary>
/// <param name="Crystal">Procedure name being executed.</param>
/// <param name="Mode">Execution mode (Learning or Normal).</param>
/// <param name="Evidence">Per-step evidence items.</param>
public sealed record CrystalEvidenceEnvelope(
    string Crystal,
    string Mode,
    IReadOnlyList<CrystalEvidenceItem> Evidence);

/// <summary>Completion envelope — emitted by Verify after success/failure is determined.</summary>
/// <param name="Crystal">Procedure name.</param>
/// <param name="Mode">Execution mode.</param>
/// <param name="Passed">True when Verify accepted the outcome.</param>
/// <param name="Summary">LLM-rendered summary of the run outcome.</param>
/// <param name="StepCount">Total steps executed in this run.</param>
/// <param name="LlmTokens">Total estimated LLM tokens consumed across all steps.</param>
public sealed record CrystalCompletionEnvelope(
    string Crystal,
    string Mode,
    bool Passed,
    string Summary,
    int StepCount,
    int LlmTokens = 0);

/// <summary>
/// Outcome of <see cref="CrystalRuntime.RunAsync"/> — either a caught success
/// (with the completion envelope and evidence) or a caught failure with a
/// reason code the caller can route on or replay via <see cref="RepairPacket"/>.
/// </summary>
/// <param name="Succeeded">True when there were no caught errors.</param>
/// <param name="FailureCode">Short machine-readable code; empty when <paramref name="Succeeded"/> is true.</param>
/// <param name="FailureMessage">Human-readable failure message; empty on success.</param>
/// <param name="CallerError">True when the runtime rejected the call itself (bad args, missing crystal) rather than an execution failure.</param>
/// <param name="RevisionId">Crystal revision ID on success when a proposed crystal was activated.</param>
/// <param name="HistoryVersion">Evidence-history version watermark after a successful run.</param>
/// <param name="Completion">Completion envelope from Verify on success; null on failure.</param>
/// <param name="Evidence">Evidence envelope on success; null on failure.</param>
/// <param name="RepairPacket">
/// Runtime-owned way to re-execute the same request when execution fails.
/// Caller-error failures (bad args, missing crystal) leave this null.
/// </param>
/// <param name="Outcomes">Per-step outcomes accumulated during RunAsync() execution.</param>
public sealed record CrystalRunResult(
    bool Succeeded,
    string FailureCode,
    string FailureMessage,
    bool CallerError,
    Guid? RevisionId,
    long HistoryVersion,
    CrystalCompletionEnvelope? Completion = null,
    CrystalEvidenceEnvelope? Evidence = null,
    CrystalRepairPacket? RepairPacket = null,
    IReadOnlyList<CrystalStepOutcome>? Outcomes = null);

/// <summary>Result of <see cref="CrystalSchemas.ValidateArgs"/>.</summary>
/// <param name="IsValid">True when args match the schema.</param>
/// <param name="Errors">Human-readable validation failures; empty when <paramref name="IsValid"/> is true.</param>
/// <param name="FirstFailureCode">
/// Machine-readable code of the first failure, or <c>null</c> when the
/// schema provides no explicit <c>failureCode</c> at the failing location.
/// </param>
public sealed record CrystalValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors,
    string? FirstFailureCode = null);
