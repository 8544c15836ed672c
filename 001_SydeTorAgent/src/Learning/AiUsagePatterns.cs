/*
 * Records for AI usage totals per provider and model, and tokens per day.
 */
namespace SydeTor.Agent.Learning;

public sealed record AiUsageGroup(
    string Provider,
    string Model,
    int Calls,
    long InputTokens,
    long OutputTokens,
    int FailedCalls,
    decimal? RecordedCost);

public sealed record AiUsageDay(DateTime Date, long Tokens);
