namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Platform-level token and cost tracking for LLM calls.
/// Callers construct records directly, either from ILlmProvider responses
/// or from their own token counts.
/// </summary>
public interface ILlmUsageTracker
{
    /// <summary>Record a token usage event</summary>
    Task TrackUsageAsync(LlmUsageRecord record);
    
    /// <summary>Get recent usage records</summary>
    Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100);
    
    /// <summary>Get cost summary by function type and date range</summary>
    Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null);
    
    /// <summary>Get cost breakdown for a recent period</summary>
    Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function");
    
    /// <summary>Get cost breakdown by date range</summary>
    Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function");
}
