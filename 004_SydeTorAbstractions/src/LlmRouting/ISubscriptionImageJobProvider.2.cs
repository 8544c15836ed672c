namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional subscription-routed image capability. The returned object is
/// terminal: image tokens are not debited, token fallback must not run, and
/// the caller owns bounded, redacted retention of invalid payload coordinates.
/// </summary>
public interface ISubscriptionImageJobProvider
{
    Task<SubscriptionImageJobResult> GenerateAsync(
        SubscriptionImageJobRequest request,
        SubscriptionImageJobExecution execution,
        CancellationToken cancellationToken = default);
}
