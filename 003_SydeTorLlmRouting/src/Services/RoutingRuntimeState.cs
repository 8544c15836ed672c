/*
 * Process-wide memory of how routes behave, fed by the router after each call. The performance
 * memory keeps per route and function the calls, successes and mean latency, which the reference
 * probe turns into a reliability score. The usage recorder adds up each provider's usage per UTC
 * day, so the automatic fallback spend cap can see today's metered spend. The probe service
 * remembers providers whose last probe failed for one minute. The routing metrics publish
 * selections and attempts as counters on the "SydeTor.LlmRouting" meter.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>The outcome of one call as performance memory keeps it.</summary>
public sealed record ModelPerformanceObservation(bool Success, TimeSpan Duration, string? Error = null, decimal? CostUsd = null);

/// <summary>What performance memory knows of one route for one function.</summary>
public sealed record ModelPerformanceStats(int Calls, int Successes, double MeanLatencyMs, string? LastError)
{
    public decimal SuccessRate => Calls == 0 ? 0m : (decimal)Successes / Calls;
}

public static class ModelPerformanceMemoryStore
{
    private static readonly ConcurrentDictionary<string, ModelPerformanceStats> Stats = new(StringComparer.OrdinalIgnoreCase);

    public static void Record(string prompt, string provider, string model, string functionType, LlmCallContext context, bool success, TimeSpan elapsed)
        => Record(prompt, provider, model, functionType, context, new ModelPerformanceObservation(success, elapsed));

    public static void Record(string prompt, string provider, string model, string functionType, LlmCallContext context, string? error, TimeSpan elapsed)
        => Record(prompt, provider, model, functionType, context, new ModelPerformanceObservation(false, elapsed, error));

    public static void Record(string prompt, string provider, string model, string functionType, LlmCallContext context, ModelPerformanceObservation observation)
        => Stats.AddOrUpdate(Key(provider, model, functionType),
            _ => new ModelPerformanceStats(1, observation.Success ? 1 : 0, observation.Duration.TotalMilliseconds, observation.Error),
            (_, previous) => new ModelPerformanceStats(
                previous.Calls + 1,
                previous.Successes + (observation.Success ? 1 : 0),
                (previous.MeanLatencyMs * previous.Calls + observation.Duration.TotalMilliseconds) / (previous.Calls + 1),
                observation.Success ? previous.LastError : observation.Error));

    public static ModelPerformanceStats? Find(string provider, string model, string functionType)
        => Stats.TryGetValue(Key(provider, model, functionType), out var stats) ? stats : null;

    private static string Key(string provider, string model, string functionType) => $"{provider}\u001f{model}\u001f{functionType}";
}

/// <summary>Quota a call used: tokens, requests and money.</summary>
public sealed record QuotaConsumption(int InputTokens, int OutputTokens, int Requests, decimal CostUsd)
{
    public static QuotaConsumption Zero { get; } = new(0, 0, 0, 0m);
}

public static class ProviderUsageRecorder
{
    private static readonly ConcurrentDictionary<(string Provider, DateOnly Day), ProviderDailyUsage> Usage = new();

    /// <summary>One provider's usage on one UTC day.</summary>
    public sealed record ProviderDailyUsage(int Requests, long InputTokens, long OutputTokens, long InputChars, long OutputChars, decimal CostUsd);

    /// <summary>
    /// Adds one call. Token and cost figures come from the consumption when given, otherwise from
    /// the estimate; an estimate without a cost adds nothing to the spend.
    /// </summary>
    public static void Record(string provider, string model, int inputChars, int outputChars, TaskCostEstimate estimate, QuotaConsumption? consumption = null)
    {
        var day = DateOnly.FromDateTime(DateTime.UtcNow);
        var requests = consumption?.Requests ?? 1;
        var input = consumption is { InputTokens: > 0 } ? consumption.InputTokens : estimate.PromptTokens;
        var output = consumption is { OutputTokens: > 0 } ? consumption.OutputTokens : estimate.CompletionTokens;
        var cost = consumption?.CostUsd ?? estimate.CostUsd ?? 0m;
        Usage.AddOrUpdate((provider.ToLowerInvariant(), day),
            _ => new ProviderDailyUsage(requests, input, output, inputChars, outputChars, cost),
            (_, u) => new ProviderDailyUsage(u.Requests + requests, u.InputTokens + input, u.OutputTokens + output, u.InputChars + inputChars, u.OutputChars + outputChars, u.CostUsd + cost));
    }

    /// <summary>What the provider used so far today (UTC), or null when it had no calls.</summary>
    public static ProviderDailyUsage? Today(string provider)
        => Usage.TryGetValue((provider.ToLowerInvariant(), DateOnly.FromDateTime(DateTime.UtcNow)), out var usage) ? usage : null;
}

public static class ProviderProbeService
{
    private static readonly TimeSpan FailureMemory = TimeSpan.FromMinutes(1);
    private static readonly ConcurrentDictionary<string, DateTime> Failures = new(StringComparer.OrdinalIgnoreCase);

    public static void RecordFailure(string provider) => Failures[provider] = DateTime.UtcNow;

    public static void RecordSuccess(string provider) => Failures.TryRemove(provider, out _);

    /// <summary>True while the provider's last probe failure is under a minute old.</summary>
    public static bool IsFailing(string provider)
        => Failures.TryGetValue(provider, out var at) && DateTime.UtcNow - at < FailureMemory;
}

public static class ProviderRoutingMetricsService
{
    private static readonly Meter Meter = new("SydeTor.LlmRouting");
    private static readonly Counter<long> Selections = Meter.CreateCounter<long>("llm.route.selections");
    private static readonly Counter<long> Attempts = Meter.CreateCounter<long>("llm.route.attempts");

    public static void RecordSelection(LlmModelSelection selection)
        => Selections.Add(1, new("provider", selection.Provider), new("model", selection.Model), new("lane_router", selection.SelectedByLaneRouter));

    public static void RecordAttempt(LlmModelSelection selection, string functionType)
        => Attempts.Add(1, new("provider", selection.Provider), new("model", selection.Model), new("function", functionType));
}
