/*
 * Each call passes a request and a separate SubscriptionImageJobExecution and returns a
 * SubscriptionImageJobResult; cancellation defaults to none.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Implemented by subscription CLI lease owners that can execute bounded
/// native image-generation jobs.
/// </summary>
public interface ISubscriptionImageJobProvider
{
    Task<SubscriptionImageJobResult> GenerateAsync(
        SubscriptionImageJobRequest request,
        SubscriptionImageJobExecution execution,
        CancellationToken cancellationToken = default);
}
