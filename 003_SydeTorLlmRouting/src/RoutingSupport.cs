/*
 * Helpers around routed calls. JsonRepair reads a typed value out of a model reply that wraps its
 * JSON in prose or a code fence. BackgroundLlmUsageConsistencyMonitor keeps the usage records that
 * neither the usage store nor crash recovery accepted as errors, so spend that happened is not
 * silently lost. LlmRoutingTimeouts holds the time limits the router applies, and IBudgetPressureSource
 * reports how much of the monthly cloud budget is spent; UsageBudgetPressureSource computes it from
 * the usage tracker and the routing policy.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

public static class JsonRepair
{
    /// <summary>The JSON object or array inside a reply, without a surrounding code fence or prose.</summary>
    public static string ExtractJson(string content)
    {
        var text = (content ?? string.Empty).Trim();
        var start = text.IndexOfAny(['{', '[']);
        var end = text.LastIndexOfAny(['}', ']']);
        return start >= 0 && end > start ? text[start..(end + 1)] : text;
    }

    public static bool TryDeserialize<T>(string? raw, JsonSerializerOptions options, out T? value, out string? error)
    {
        try
        {
            value = JsonSerializer.Deserialize<T>(ExtractJson(raw ?? string.Empty), options);
            error = value is null ? "The reply held no JSON value." : null;
            return value is not null;
        }
        catch (JsonException ex)
        {
            value = default;
            error = ex.Message;
            return false;
        }
    }
}

public static class BackgroundLlmUsageConsistencyMonitor
{
    /// <summary>Reports a model call whose usage reached no durable store, so the spend can be reconciled by hand.</summary>
    public static Task ObserveIncompleteRecordAsync(ILogger logger, string callId, string? missionId, string reason)
    {
        logger.LogError("Usage of LLM call {CallId} (mission {MissionId}) is unrecorded: {Reason}", callId, missionId ?? "none", reason);
        return Task.CompletedTask;
    }
}

/// <summary>Time limits of the router's own steps.</summary>
public sealed class LlmRoutingTimeouts
{
    public int InteractiveSeconds { get; init; } = 120;
    public int BackgroundSeconds { get; init; } = 600;

    /// <summary>Local models may need to load before they answer.</summary>
    public int LocalModelSeconds { get; init; } = 300;
    public int ReferenceProbeTimeoutSeconds { get; init; } = 20;
}

public interface IBudgetPressureSource
{
    Task<BudgetPressureSnapshot> GetCurrentAsync();
}

/// <summary>Month-to-date cloud spend from the usage tracker, against the policy's monthly budget.</summary>
public sealed class UsageBudgetPressureSource(ILlmUsageTracker usage, IRoutingPolicyStore? policies = null) : IBudgetPressureSource
{
    public async Task<BudgetPressureSnapshot> GetCurrentAsync()
    {
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var summary = await usage.GetCostSummaryAsync(null, monthStart, now).ConfigureAwait(false);
        var policy = policies is null ? RoutingPolicy.Default : RoutingPolicy.NormalizeUntrusted(await policies.GetAsync().ConfigureAwait(false));
        var elapsedDays = Math.Max(1m, (decimal)(now - monthStart).TotalDays);
        return new BudgetPressureSnapshot
        {
            MonthlyBudgetUsd = policy.MonthlyCloudBudgetUsd,
            MonthToDateUsd = summary.TotalCost,
            ProjectedMonthUsd = decimal.Round(summary.TotalCost / elapsedDays * DateTime.DaysInMonth(now.Year, now.Month), 4)
        };
    }
}
