using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Answers a question about an app's own data using the configured
/// assistant as a constrained query planner over structured results.
/// </summary>
public interface IVibeDataChatService
{
    /// <summary>
    /// Runs read-only planned queries against <paramref name="request"/> and
    /// returns a grounded natural-language answer plus citations.
    /// </summary>
    Task<VibeDataChatResponse> AnswerAsync(VibeDataChatRequest request, CancellationToken ct = default);
}
