using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Learning;

/// <summary>
/// What the self-taught parts of the system cost. Aggregated and testable so a surface can show it
/// without being able to misstate it.
/// </summary>
public sealed record AiUsageOverview(DateTime SinceUtc, int Calls, long InputTokens, long OutputTokens, int FailedCalls,
    decimal? RecordedCost, int CallsWithoutCost, bool AtReadLimit,
    IReadOnlyList<AiUsageGroup> Models, IReadOnlyList<AiUsageDay> Days)
{
    public long Tokens => InputTokens + OutputTokens;

    public static AiUsageOverview From(IEnumerable<LlmUsageRecord> records, DateTime sinceUtc, DateTime untilUtc, int readLimit = 5000)
    {
        if (untilUtc < sinceUtc || untilUtc - sinceUtc > TimeSpan.FromDays(366)) throw new ArgumentOutOfRangeException(nameof(sinceUtc));
        sinceUtc = Utc(sinceUtc);
        untilUtc = Utc(untilUtc);
        var all = records.ToArray();
        // A physical call can be written by more than one layer (gateway accounting, complete budget and
        // agent evidence all carry the same identifier). Count each identifier, or the overview advertises
        // precise usage while overstating its cost. Rows without an identifier remain separate.
        var selected = all.Select((record, index) => (record, index))
            .Where(x => Utc(x.record.RequestTimestamp) >= sinceUtc && Utc(x.record.RequestTimestamp) <= untilUtc)
            .GroupBy(x => Convert.ToString(x.record.PhysicalCallId) is { Length: > 0 } physical && physical != Guid.Empty.ToString() ? physical
                : "legacy:" + (x.record.UsageId?.ToString() ?? "row-" + x.index.ToString()))
            .Select(g => g.First().record).ToArray();
        var models = selected.GroupBy(r => (r.Provider, r.Model)).Select(g => new AiUsageGroup(
            g.Key.Provider, g.Key.Model, g.Count(), g.Sum(r => (long)Math.Max(0, r.InputTokens)), g.Sum(r => (long)Math.Max(0, r.OutputTokens)),
            g.Count(r => !r.WasSuccessful), TotalCost(g))).OrderByDescending(g => g.InputTokens + g.OutputTokens).ToArray();
        var days = Enumerable.Range(0, Math.Max(1, (untilUtc.Date - sinceUtc.Date).Days + 1)).Select(i =>
        {
            var date = sinceUtc.Date.AddDays(i);
            return new AiUsageDay(date, selected.Where(r => Utc(r.RequestTimestamp).Date == date)
                .Sum(r => (long)Math.Max(0, r.InputTokens) + Math.Max(0, r.OutputTokens)));
        }).ToArray();
        return new AiUsageOverview(sinceUtc, selected.Length, models.Sum(g => g.InputTokens), models.Sum(g => g.OutputTokens),
            selected.Count(r => !r.WasSuccessful), TotalCost(selected), selected.Count(r => CostOf(r) is null),
            all.Length >= readLimit, models, days);
    }

    internal static DateTime Utc(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    internal static decimal? CostOf(LlmUsageRecord r) => r.ActualCost is not null and >= 0 ? r.ActualCost.Value : r.EstimatedCost > 0 ? r.EstimatedCost : null;
    internal static decimal? TotalCost(IEnumerable<LlmUsageRecord> rows)
    {
        var values = rows.Select(CostOf).Where(v => v is not null).ToArray();
        return values.Length == 0 ? null : values.Sum(v => v!.Value);
    }
}
