/*
 * Defines an asynchronous contract that turns a subscription command-line process request into a
 * result, and names two catalog protocols.
 */
#nullable disable
using SydeTor.LlmRouting.Services;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.LlmRouting.Providers;

public interface ISubscriptionCliProcessRunner
{
    Task<SubscriptionCliProcessResult> RunAsync(SubscriptionCliProcessRequest request, CancellationToken ct = default);
}

public enum SubscriptionCliCatalogProtocol
{
    CodexAppServer,
    ClaudeInitialize,
}
