/*
 * Binds the Grok CLI provider to the shared subscription CLI tool-use base, adding only a provider
 * name and a fallback model identifier; unlike the Gemini adapter it reports no context-window or
 * input-size limits.
 */
namespace SydeTor.LlmRouting.ToolUse;

using Microsoft.Extensions.Logging;
using SydeTor.LlmRouting.Providers;

/// <summary>
/// Grok CLI subscription tool-use provider. Shells out with a forced
/// <c>edit_file</c> tool whose parameters echo the protocol envelope.
/// Default model is <c>grok-cli:default</c> (auto-selected by CLI).
/// </summary>
public sealed class GrokCliToolUseProvider : SubscriptionCliToolUseProviderBase
{
    public GrokCliToolUseProvider(
        GrokCliLlmProvider provider,
        ILogger<GrokCliToolUseProvider> logger)
        : base(provider, logger)
    {
    }

    public override string ProviderName => "GrokCli";
    protected override string DefaultModel => "grok-cli:default";
}
