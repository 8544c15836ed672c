/*
 * Declares two immutable value-equality records: one describing a single routed model call and one
 * aggregating task-level results for a provider-and-model route.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// ResponseTimeMs is nullable, so a sample may carry no timing while token counts and cost are
/// always present.
/// </summary>
public sealed record RoutingUsageSample(
    string FunctionType,
    string Provider,
    string Model,
    string SessionId,
    bool WasSuccessful,
    bool FallbackUsed,
    int InputTokens,
    int OutputTokens,
    int TotalTokens,
    int? ResponseTimeMs,
    decimal CostUsd,
    DateTime TimestampUtc);

/// <summary>
/// Unlike the other cost figures, CostPerCompletedTaskUsd is nullable, so a summary may leave it
/// unset.
/// </summary>
public sealed record RoutingTaskRouteSummary(
    string Provider,
    string Model,
    string RouteKey,
    int Tasks,
    int CompletedTasks,
    decimal CompletionRate,
    int TotalCalls,
    decimal AvgCallsPerTask,
    double AvgTokensPerTask,
    decimal TotalCostUsd,
    decimal AvgCostPerTaskUsd,
    decimal MedianCostPerTaskUsd,
    decimal? CostPerCompletedTaskUsd,
    double AvgLatencyPerTaskMs,
    decimal RouteSwitchRate,
    decimal FallbackTaskRate,
    decimal AvgCostPerCallUsd);
