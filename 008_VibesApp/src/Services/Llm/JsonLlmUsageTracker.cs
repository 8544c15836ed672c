/*
 * Holds every tracked model call in a list loaded once from a JSON file, and rewrites the file
 * after each new record. The recent-usage, summary and breakdown queries all select records
 * through Filter under one lock, and each prices a record with Cost.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// File-backed <see cref="ILlmUsageTracker"/> for the host: every tracked model call is kept in a
/// small JSON file (VibesDataPaths.UsagePath), and the usage and cost views are computed from it.
/// </summary>
public sealed class JsonLlmUsageTracker : ILlmUsageTracker
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly List<LlmUsageRecord> _records;
    private readonly object _lock = new();

    public JsonLlmUsageTracker(VibesDataPaths paths)
    {
        _path = paths.UsagePath;
        _records = Load(_path);
    }

    /// <summary>A missing or unreadable file starts an empty history.</summary>
    private static List<LlmUsageRecord> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<LlmUsageRecord>>(File.ReadAllText(path)) ?? [];
        }
        catch { /* start empty */ }
        return [];
    }

    public Task TrackUsageAsync(LlmUsageRecord record)
    {
        lock (_lock)
        {
            _records.Add(record);
            // The whole history is serialized under the lock, so concurrent calls can't interleave
            // list changes with the file write.
            File.WriteAllText(_path, JsonSerializer.Serialize(_records, JsonOptions));
        }
        return Task.CompletedTask;
    }

    public Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100)
    {
        lock (_lock)
        {
            // Only the function filter applies. Records are sorted newest first before limit is
            // taken, so the default of 100 gives the latest hundred.
            return Task.FromResult(Filter(functionType, null, null)
                .OrderByDescending(r => r.RequestTimestamp)
                .Take(limit)
                .ToList());
        }
    }

    public Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        lock (_lock)
        {
            // The records are materialized once, so cost, count and both token totals come from
            // the same set; with no match all four are zero.
            var records = Filter(functionType, startDate, endDate).ToList();
            return Task.FromResult(new LlmCostSummary(
                records.Sum(Cost),
                records.Count,
                records.Sum(r => r.InputTokens),
                records.Sum(r => r.OutputTokens)));
        }
    }

    /// <summary>
    /// The window ends now. For example, a seven-day period covers records from seven days ago up
    /// to the present, and both ends are inclusive.
    /// </summary>
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function")
        => GetCostBreakdownAsync(DateTime.UtcNow - period, DateTime.UtcNow, groupBy);

    /// <summary>groupBy is "function" (the default), "provider" or "model".</summary>
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function")
    {
        lock (_lock)
        {
            // The groupBy value is matched case-insensitively, and any unknown value groups by
            // function, with a missing function under an empty key. The model key joins provider
            // and model as p/m, so equal model names from different providers stay apart.
            Func<LlmUsageRecord, string> key = groupBy.ToLowerInvariant() switch
            {
                "provider" => r => r.Provider,
                "model" => r => $"{r.Provider}/{r.Model}",
                _ => r => r.FunctionType ?? "",
            };
            // Groups are ordered by total cost, largest first.
            return Task.FromResult(Filter(null, startDate, endDate)
                .GroupBy(key)
                .Select(g => new LlmCostBreakdown(g.Key, g.Sum(Cost), g.Count()))
                .OrderByDescending(b => b.TotalCost)
                .ToList());
        }
    }

    /// <summary>
    /// Both date bounds are inclusive, and a null bound leaves that side open; the function match
    /// ignores case.
    /// </summary>
    private IEnumerable<LlmUsageRecord> Filter(string? functionType, DateTime? startDate, DateTime? endDate)
        => _records.Where(r =>
            (functionType is null || string.Equals(r.FunctionType, functionType, StringComparison.OrdinalIgnoreCase))
            && (startDate is null || r.RequestTimestamp >= startDate)
            && (endDate is null || r.RequestTimestamp <= endDate));

    /// <summary>The provider-reported cost where there is one, else the estimate.</summary>
    private static decimal Cost(LlmUsageRecord record) => record.ActualCost ?? record.EstimatedCost;
}
