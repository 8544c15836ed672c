/*
 * Turns billed call samples into per-function task-cost summaries. Samples are grouped by trimmed
 * function type, then bucketed into tasks by trimmed session ID; each task is reduced to one
 * outcome whose route is that of its earliest call. Outcomes are then regrouped by that primary
 * route to compute rates and costs, and the route summaries are scanned for cost traps. Everything
 * is computed in one pass per call, with no state shared between calls.
 */
namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Buckets billed LLM calls into functional tasks by <see cref="RoutingUsageSample.SessionId"/>
/// and estimates the cost of completing a task per route (<c>provider/model</c>) and overall.
/// </summary>
/// <remarks>
/// Session ID is the task identifier: all samples that share a session ID form one task.
/// Samples without a session ID are never attributed to a task; they are only counted
/// as unattributed samples of their function.
/// </remarks>
public static class RoutingTaskCostAnalyzer
{
    /// <summary>
    /// One inferred task: every sample that shares a session ID, ordered by time.
    /// The task's primary route is the provider/model of its first call.
    /// </summary>
    private sealed record TaskOutcome(
        string PrimaryProvider,
        string PrimaryModel,
        bool Completed,
        bool SwitchedRoute,
        bool UsedFallback,
        int Calls,
        long TotalTokens,
        decimal TotalCostUsd,
        double? LatencyMs);

    /// <summary>
    /// Returns one summary per function type, most attributed tasks first; a function with no
    /// sessioned samples still appears, with zero tasks and only its unattributed count.
    /// </summary>
    public static IReadOnlyList<RoutingTaskFunctionSummary> Analyze(
        IEnumerable<RoutingUsageSample> samples,
        string? functionFilter = null)
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Samples with a blank function type are dropped entirely, so they are not even counted as
        // unattributed; grouping ignores case and surrounding spaces.
        var attributed = samples
            .Where(s => !string.IsNullOrWhiteSpace(s.FunctionType))
            .Where(s => functionFilter == null
                || string.Equals(s.FunctionType!.Trim(), functionFilter, StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.FunctionType!.Trim(), StringComparer.OrdinalIgnoreCase);

        var results = new List<RoutingTaskFunctionSummary>();
        foreach (var functionGroup in attributed)
        {
            var unattributedSamples = 0;
            // Session keys ignore case, so "abc" and "ABC " land in the same task.
            var tasks = new Dictionary<string, List<RoutingUsageSample>>(StringComparer.OrdinalIgnoreCase);

            foreach (var sample in functionGroup)
            {
                // No session ID → no task identity. Count it, but never fake one.
                if (string.IsNullOrWhiteSpace(sample.SessionId))
                {
                    unattributedSamples++;
                    continue;
                }
                var taskId = sample.SessionId!.Trim();
                if (!tasks.TryGetValue(taskId, out var bucket))
                {
                    bucket = new List<RoutingUsageSample>();
                    tasks[taskId] = bucket;
                }
                bucket.Add(sample);
            }

            // Skips a function group that produced neither tasks nor unattributed samples.
            if (tasks.Count == 0 && unattributedSamples == 0)
            {
                continue;
            }

            var outcomes = new List<TaskOutcome>(tasks.Count);
            foreach (var taskSamples in tasks.Values)
            {
                // Time order decides both the primary route (first call) and completion (last
                // call), so samples must carry comparable UTC timestamps.
                var ordered = taskSamples.OrderBy(s => s.TimestampUtc).ToList();
                var first = ordered[0];
                var last = ordered[^1];

                // A missing provider or model becomes "unknown", so such calls still form one
                // consistent route key.
                var primaryProvider = (first.Provider ?? "unknown").Trim();
                var primaryModel = (first.Model ?? "unknown").Trim();

                // Distinct provider/model pairs used by the task; more than one means the task
                // switched route.
                var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long totalTokens = 0;
                decimal totalCost = 0m;
                var latencySum = 0d;
                var latencyCount = 0;
                var usedFallback = false;

                foreach (var sample in ordered)
                {
                    routes.Add((sample.Provider ?? "unknown").Trim() + "/" + (sample.Model ?? "unknown").Trim());
                    // Prefers the reported total; when it is zero or negative, falls back to input
                    // plus output with negatives clamped, e.g. 0 total, 120 in, -5 out gives 120.
                    totalTokens += sample.TotalTokens > 0
                        ? sample.TotalTokens
                        : Math.Max(0, sample.InputTokens) + Math.Max(0, sample.OutputTokens);
                    totalCost += sample.CostUsd;
                    // Only positive response times count; a task with none gets a null latency
                    // rather than zero.
                    if (sample.ResponseTimeMs is > 0)
                    {
                        latencySum += sample.ResponseTimeMs.Value;
                        latencyCount++;
                    }
                    if (sample.FallbackUsed)
                    {
                        usedFallback = true;
                    }
                }

                // A task counts as completed only if its last call succeeded, regardless of
                // earlier failures. LatencyMs is the summed time of its calls, not a per-call
                // mean.
                outcomes.Add(new TaskOutcome(
                    PrimaryProvider: primaryProvider,
                    PrimaryModel: primaryModel,
                    Completed: last.WasSuccessful,
                    SwitchedRoute: routes.Count > 1,
                    UsedFallback: usedFallback,
                    Calls: ordered.Count,
                    TotalTokens: totalTokens,
                    TotalCostUsd: totalCost,
                    LatencyMs: latencyCount > 0 ? latencySum : null));
            }

            // Tasks are grouped by primary route only, so all cost of a task that later switched
            // or fell back is charged to the route it started on.
            var routeSummaries = outcomes
                .GroupBy(t => t.PrimaryProvider + "/" + t.PrimaryModel, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var taskCount = group.Count();
                    var completed = group.Count(t => t.Completed);
                    var callCount = group.Sum(t => t.Calls);
                    var routeCostSum = group.Sum(t => t.TotalCostUsd);
                    // The median uses a sorted array of per-task costs because Median expects its
                    // input already ordered.
                    var medianRouteCostPerTask = Median(group
                        .Select(t => t.TotalCostUsd)
                        .OrderBy(c => c)
                        .ToArray());
                    var latencies = group
                        .Where(t => t.LatencyMs is not null)
                        .Select(t => t.LatencyMs!.Value)
                        .ToArray();
                    // Provider and model keys take the casing of the first task in the group,
                    // since grouping ignores case.
                    var first = group.First();

                    return new RoutingTaskRouteSummary(
                        Provider: first.PrimaryProvider,
                        Model: first.PrimaryModel,
                        RouteKey: group.Key,
                        Tasks: taskCount,
                        CompletedTasks: completed,
                        CompletionRate: taskCount > 0 ? (decimal)completed / taskCount : 0m,
                        TotalCalls: callCount,
                        AvgCallsPerTask: taskCount > 0 ? (decimal)callCount / taskCount : 0m,
                        AvgTokensPerTask: taskCount > 0 ? group.Average(t => (double)t.TotalTokens) : 0d,
                        TotalCostUsd: routeCostSum,
                        AvgCostPerTaskUsd: taskCount > 0 ? routeCostSum / taskCount : 0m,
                        MedianCostPerTaskUsd: medianRouteCostPerTask,
                        CostPerCompletedTaskUsd: completed > 0 ? routeCostSum / completed : null,
                        AvgLatencyPerTaskMs: latencies.Length > 0 ? latencies.Average() : 0d,
                        RouteSwitchRate: taskCount > 0 ? (decimal)group.Count(t => t.SwitchedRoute) / taskCount : 0m,
                        FallbackTaskRate: taskCount > 0 ? (decimal)group.Count(t => t.UsedFallback) / taskCount : 0m,
                        AvgCostPerCallUsd: callCount > 0 ? routeCostSum / callCount : 0m);
                })
                .OrderByDescending(r => r.Tasks)
                .ThenBy(r => r.RouteKey, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Function-level totals span all routes, e.g. 10 tasks costing 0.50 USD with 8
            // completed gives 0.0625 per completed task; null when none completed.
            var totalCompleted = outcomes.Count(t => t.Completed);
            var totalCostForFunction = outcomes.Sum(t => t.TotalCostUsd);

            results.Add(new RoutingTaskFunctionSummary(
                FunctionType: functionGroup.Key,
                AttributedTasks: outcomes.Count,
                CompletedTasks: totalCompleted,
                UnattributedCalls: unattributedSamples,
                ObservationalBaselineCostPerCompletedTaskUsd: totalCompleted > 0 ? totalCostForFunction / totalCompleted : null,
                Routes: routeSummaries,
                CostTrapWarnings: FindCostTraps(routeSummaries)));
        }

        return results
            .OrderByDescending(s => s.AttributedTasks)
            .ThenBy(s => s.FunctionType, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A trap: a route that looks cheaper per call but whose real cost per completed task is more
    /// than 10% higher than that of another well-completing route.
    /// </summary>
    private static IReadOnlyList<string> FindCostTraps(IReadOnlyList<RoutingTaskRouteSummary> routes)
    {
        var traps = new List<string>();
        foreach (var candidate in routes)
        {
            // A route is only judged as a trap after at least 3 tasks and 1 completion, so a
            // single lucky or failed task can't trigger a report.
            if (candidate.Tasks < 3 || candidate.CompletedTasks < 1 || candidate.CostPerCompletedTaskUsd is not { } candidateTaskCost)
            {
                continue;
            }

            // Compare against routes with a solid number of completed tasks so a flaky cheap model
            // can't masquerade as the best alternative.
            var cheaper = routes
                .Where(other => !string.Equals(other.RouteKey, candidate.RouteKey, StringComparison.OrdinalIgnoreCase))
                .Where(other => other.CompletedTasks >= 3 && other.CostPerCompletedTaskUsd is not null)
                .Where(other => candidate.AvgCostPerCallUsd < other.AvgCostPerCallUsd)
                .Where(other => candidateTaskCost > other.CostPerCompletedTaskUsd!.Value * 1.10m)
                .OrderBy(other => other.CostPerCompletedTaskUsd!.Value)
                .FirstOrDefault();

            // No qualifying alternative means this route is reported as nothing.
            if (cheaper is null)
            {
                continue;
            }

            // Worked case: candidate with 12 calls, 0.12 USD, 2 of 4 tasks completed costs 0.01
            // per call but 0.06 per completed task; an alternative with 5 calls, 0.10 USD, 3 of 3
            // completed costs 0.02 per call and about 0.0333 per task, and 0.06 exceeds 0.0333 ×
            // 1.10, so it is reported.
            traps.Add(
                $"{candidate.RouteKey} looks cheaper per call (${candidate.AvgCostPerCallUsd:0.####}/call vs ${cheaper.AvgCostPerCallUsd:0.####}) "
                + $"but costs more per completed task (${candidateTaskCost:0.####} at {candidate.CompletionRate:P0} completion, "
                + $"{candidate.AvgCallsPerTask:0.0} calls/task vs {cheaper.RouteKey} at ${cheaper.CostPerCompletedTaskUsd:0.####} and "
                + $"{cheaper.CompletionRate:P0} completion).");
        }
        return traps;
    }

    /// <summary>
    /// Expects an ascending array and returns 0 when it is empty.
    /// </summary>
    private static decimal Median(decimal[] sorted)
    {
        if (sorted.Length == 0)
        {
            return 0m;
        }
        // For even lengths the two middle values are averaged, e.g. [1, 2, 3, 4] gives mid 2 and
        // (2 + 3) / 2 = 2.5.
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) / 2m;
    }
}
