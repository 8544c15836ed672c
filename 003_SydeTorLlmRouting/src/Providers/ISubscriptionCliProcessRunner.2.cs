/*
 * Contract for asynchronously running a subscription CLI process from a request and returning its
 * result.
 */
namespace SydeTor.LlmRouting.Providers;

public interface ISubscriptionCliProcessRunner
{
    Task<SubscriptionCliProcessResult> RunAsync(
        SubscriptionCliProcessRequest request,
        CancellationToken ct = default);
}
