/*
 * Defines a positional record, so each parameter becomes an init-only property and equality
 * compares values.
 */
using System.Text.Json;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// The baseline cost is nullable, so readers must handle it being absent.
/// </summary>
public sealed record RoutingTaskFunctionSummary(
   string FunctionType,
   int AttributedTasks,
   int CompletedTasks,
   int UnattributedCalls,
   decimal? ObservationalBaselineCostPerCompletedTaskUsd,
   IReadOnlyList<RoutingTaskRouteSummary> Routes,
   IReadOnlyList<string> CostTrapWarnings);
