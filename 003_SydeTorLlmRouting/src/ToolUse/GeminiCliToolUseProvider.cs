/*
 * Adapts the Gemini CLI provider to the shared subscription CLI tool-use base, and reports token
 * and byte limits based on whichever executable that provider currently has active. The same
 * provider instance goes to the base and is also kept here for the executable lookup, so both
 * paths see one provider. Neither limit uses the model name or the cancellation token, and each
 * result comes back as an already-completed task.
 */
namespace SydeTor.LlmRouting.ToolUse;

using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;

/// <summary>
/// Gemini CLI subscription tool-use provider. Shells out with a forced
/// <c>replace</c> tool whose parameters echo the protocol envelope.
///
/// <para>
/// <b>Antigravity conductor</b> (<c>deck/antigravity-cli/bin/antigravity</c>):
/// same OAuth subprocess surface as <c>agy</c> and standalone Gemini —
/// single JSON envelope on stdout, no vendor function calling. When that
/// executable is active, the reported input headroom is <c>80k</c> tokens and
/// <see cref="GetMaxInputBytesAsync"/> reports <c>180k</c> bytes. Conductor
/// middleware remains the authority; these figures only surface how much
/// context budget the router funnel is allowed to assume before it yields.
/// For any other executable both limits are left unreported.
/// </para>
/// </summary>
public sealed class GeminiCliToolUseProvider : SubscriptionCliToolUseProviderBase, IToolUseContextWindowSource
{
    /// <summary>
    /// Kept as the concrete type so both limit methods can call its active-executable lookup.
    /// </summary>
    private readonly GeminiCliLlmProvider _geminiProvider;

    public GeminiCliToolUseProvider(
        GeminiCliLlmProvider provider,
        ILogger<GeminiCliToolUseProvider> logger)
        : base(provider, logger)
    {
        _geminiProvider = provider;
    }

    public override string ProviderName => "GeminiCli";
    protected override string DefaultModel => "gemini-cli:default";

    /// <summary>
    /// Recomputed on every call, so switching the active executable changes the reported window
    /// without rebuilding this provider; null means no limit is reported.
    /// </summary>
    public Task<int?> GetContextWindowTokensAsync(string model, CancellationToken ct = default)
        => Task.FromResult<int?>(
            AntigravityCliProtocol.IsAntigravityExecutable(_geminiProvider.TryGetActiveExecutablePath())
                ? 80_000
                : null);

    public Task<int?> GetMaxInputBytesAsync(string model, CancellationToken ct = default)
        => Task.FromResult<int?>(
            AntigravityCliProtocol.IsAntigravityExecutable(_geminiProvider.TryGetActiveExecutablePath())
                ? 180_000
                : null);
}
