/*
 * Runs a provider's connectivity test and model listing at most once at a time per provider and
 * configuration, and remembers each answer for a while. A caller waits only as long as its own
 * timeout; when that ends first it gets a deferred result, and the check keeps running so a later
 * call can use its answer. The configuration identity changes whenever the stored settings change,
 * so an answer for an old key or model is never reused. This process keeps answers in memory only.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public sealed record LlmProviderConnectivityResult(bool Completed, bool IsHealthy, string Message, bool Deferred = false);

public sealed record LlmProviderCatalogResult(bool Completed, string Message, IReadOnlyList<string> Models, bool Deferred = false);

public sealed class LlmProviderDiscoveryCoordinator
{
    private static readonly TimeSpan AnswerLifetime = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, Lazy<Task<LlmProviderConnectivityResult>>> _connectivity = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<LlmProviderCatalogResult>>> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _answeredAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<DateTime> _utcNow;

    public LlmProviderDiscoveryCoordinator(Func<DateTime>? utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);

    public static LlmProviderDiscoveryCoordinator Shared { get; } = new();

    /// <summary>A digest of the settings that decide how a provider is reached; the key itself is not part of the text hashed in clear.</summary>
    public static string CreateConfigurationIdentity(LlmProviderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var keyDigest = string.IsNullOrEmpty(settings.ApiKey) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.ApiKey)));
        var text = string.Join('\u001f', settings.ProviderName.Trim().ToLowerInvariant(), settings.DefaultModel, settings.IsEnabled,
            settings.IsLocalProvider, keyDigest, settings.UpdatedAt?.Ticks);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    public Task<LlmProviderConnectivityResult> ProbeConnectivityAsync(
        ILlmProvider provider, TimeSpan timeout, CancellationToken ct, bool forceRefresh, bool disablePersistence, string configurationIdentity)
        => RunAsync(_connectivity, "connectivity", provider, timeout, ct, forceRefresh, configurationIdentity,
            async () =>
            {
                var (success, message) = await provider.TestConnectivityAsync().ConfigureAwait(false);
                return new LlmProviderConnectivityResult(true, success, message);
            },
            () => new LlmProviderConnectivityResult(false, false, $"{provider.ProviderName} is still being checked.", Deferred: true),
            error => new LlmProviderConnectivityResult(true, false, $"{provider.ProviderName} could not be checked: {error.Message}"));

    public Task<LlmProviderCatalogResult> GetModelCatalogAsync(
        ILlmProvider provider, TimeSpan timeout, CancellationToken ct, bool forceRefresh, bool disablePersistence, string configurationIdentity)
        => RunAsync(_catalogs, "catalog", provider, timeout, ct, forceRefresh, configurationIdentity,
            async () =>
            {
                var models = await provider.GetAvailableModelsAsync().ConfigureAwait(false);
                return new LlmProviderCatalogResult(true, $"{models.Count} models found.", models);
            },
            () => new LlmProviderCatalogResult(false, $"{provider.ProviderName}'s models are still being listed.", [], Deferred: true),
            error => new LlmProviderCatalogResult(false, $"{provider.ProviderName}'s models could not be listed: {error.Message}", []));

    private async Task<T> RunAsync<T>(
        ConcurrentDictionary<string, Lazy<Task<T>>> cache,
        string kind,
        ILlmProvider provider,
        TimeSpan timeout,
        CancellationToken ct,
        bool forceRefresh,
        string configurationIdentity,
        Func<Task<T>> work,
        Func<T> deferred,
        Func<Exception, T> failed)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        var key = $"{kind}|{provider.ProviderName}|{configurationIdentity}";
        if (cache.TryGetValue(key, out var existing) && existing.Value.IsCompleted
            && (forceRefresh || !_answeredAt.TryGetValue(key, out var answeredAt) || _utcNow() - answeredAt > AnswerLifetime))
        {
            // A finished answer that is stale or refused by the caller is dropped; a running check is always joined.
            cache.TryRemove(new KeyValuePair<string, Lazy<Task<T>>>(key, existing));
        }

        var entry = cache.GetOrAdd(key, _ => new Lazy<Task<T>>(async () =>
        {
            T result;
            try { result = await work().ConfigureAwait(false); }
            catch (Exception ex) { result = failed(ex); }
            _answeredAt[key] = _utcNow();
            return result;
        }));
        var task = entry.Value;
        try
        {
            return await task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return deferred();
        }
    }
}
