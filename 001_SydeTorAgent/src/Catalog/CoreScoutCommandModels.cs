/*
 * Declares the input and output shapes for the CoreScout commands. The request types are mutable
 * classes with settable properties and defaults, and the results are immutable records. The only
 * logic is the two Failure factories, which set Success to false and leave every optional field
 * null.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.LlmRouting.Services;

namespace SydeTor.Agent.Catalog;
public sealed record CoreScoutRecommendResult(bool Success, string Reason, string? Provider, string? Model, string? AuditReceiptId, string? CorrelationId)
{
    /// <summary>
    /// Provider, Model, AuditReceiptId and CorrelationId all come back null here, so callers must
    /// check Success before reading them.
    /// </summary>
    public static CoreScoutRecommendResult Failure(string reason) => new(false, reason, null, null, null, null);
}
public sealed class CoreScoutExplainRequest
{
    public string? AuditId { get; set; }
    public string? CorrelationId { get; set; }
    public string? SessionId { get; set; }
    public string? TurnId { get; set; }
    public string? FunctionType { get; set; }
    /// <summary>
    /// Limit defaults to 10 when the caller does not set it. Nothing here checks its range, so zero
    /// or negative values pass through as given.
    /// </summary>
    public int Limit { get; set; } = 10;
}
public sealed record CoreScoutExplainResult(string Explanation, List<CoreScoutAuditSummary> Entries);
public sealed class CoreScoutPinRequest
{
    /// <summary>
    /// These strings default to the empty string rather than null, so an unset value arrives as ""
    /// and needs an emptiness check rather than a null check.
    /// </summary>
    public string FunctionType { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public string? Scope { get; set; }
    public string? FallbackProvider { get; set; }
    public string? FallbackModel { get; set; }
    public string? Reason { get; set; }
    public bool RequiresVision { get; set; }
}
public sealed class CoreScoutUnpinRequest
{
    public string FunctionType { get; set; } = "";
    public string? Scope { get; set; }
    public string? Reason { get; set; }
}
public sealed record CoreScoutCommandResult(bool Success, string Message, string? AuditReceiptId, string? Outcome = null)
{
    /// <summary>
    /// Outcome keeps its default of null, along with AuditReceiptId.
    /// </summary>
    public static CoreScoutCommandResult Failure(string message) => new(false, message, null);
}
public sealed class CoreScoutPolicyRequest
{
    public decimal? MonthlyCloudBudgetUsd { get; set; }
    /// <summary>
    /// The clear flag and the nullable amount are separate fields, so a single request can carry
    /// both.
    /// </summary>
    public bool ClearMonthlyCloudBudget { get; set; }
    public decimal? CapabilityWeight { get; set; }
    public decimal? SpeedWeight { get; set; }
    public decimal? CostWeight { get; set; }
    public bool ResetWeights { get; set; }
    public string? Reason { get; set; }
}
public sealed class CoreScoutAutoManageRequest
{
    /// <summary>
    /// Because Enabled is nullable, it has three states: true, false, or not given.
    /// </summary>
    public bool? Enabled { get; set; }
}
public sealed class CoreScoutOptimizeRequest
{
    public string? FunctionType { get; set; }
}
public sealed class CoreScoutBenchmarkRequest
{
    public string FunctionType { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public bool AllowMeteredProvider { get; set; }
}
public sealed class CoreScoutRecoveryRequest
{
    public string FunctionType { get; set; } = "";
}
