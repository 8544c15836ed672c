/*
 * What the router learns about a provider's account from call outcomes. The credential provider
 * hands out the key a provider needs and treats a provider as unreliable after two rejected
 * credentials within ten minutes, until a call succeeds. The quota tracker treats a provider as out
 * of quota for an hour after it reported its quota exhausted, and for a minute after it rate
 * limited a call.
 */
using System.Collections.Concurrent;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Services;

/// <summary>How a call reflected on the provider's credential and account.</summary>
public enum CredentialReliabilityOutcome
{
    Success,
    AuthenticationFailed,
    RateLimited,
    QuotaExhausted,
    Timeout,
    InvalidRequest,
    ProviderFailure
}

public sealed class RoutingCredentialProvider(ILlmApiKeyProvider? keys)
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, List<DateTime>> _rejections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The provider's key, or an empty string when none is stored.</summary>
    public async Task<string> GetApiKeyAsync(string providerName, CancellationToken cancellationToken)
        => keys is null ? string.Empty : await keys.GetApiKeyAsync(providerName).WaitAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;

    public Task RecordReliabilityOutcomeAsync(string providerName, CredentialReliabilityOutcome outcome, CancellationToken cancellationToken)
    {
        if (outcome == CredentialReliabilityOutcome.Success)
            _rejections.TryRemove(providerName, out _);
        else if (outcome == CredentialReliabilityOutcome.AuthenticationFailed)
        {
            var list = _rejections.GetOrAdd(providerName, _ => []);
            lock (list) list.Add(DateTime.UtcNow);
        }

        return Task.CompletedTask;
    }

    /// <summary>False after two rejected credentials within ten minutes and no success since.</summary>
    public bool IsReliable(string providerName)
    {
        if (!_rejections.TryGetValue(providerName, out var list)) return true;
        var now = DateTime.UtcNow;
        lock (list) return list.Count(at => now - at < Window) < 2;
    }
}

public sealed class ProviderQuotaTracker
{
    private readonly ConcurrentDictionary<string, (CredentialReliabilityOutcome Outcome, DateTime AtUtc)> _limits = new(StringComparer.OrdinalIgnoreCase);

    public Task RecordSuccessAsync(string providerName, CancellationToken cancellationToken)
    {
        _limits.TryRemove(providerName, out _);
        return Task.CompletedTask;
    }

    public Task RecordFailureAsync(string providerName, CredentialReliabilityOutcome outcome, TimeSpan elapsed, CancellationToken cancellationToken)
    {
        if (outcome is CredentialReliabilityOutcome.QuotaExhausted or CredentialReliabilityOutcome.RateLimited)
            _limits[providerName] = (outcome, DateTime.UtcNow);
        return Task.CompletedTask;
    }

    /// <summary>False for an hour after exhausted quota and for a minute after a rate limit.</summary>
    public bool HasUsableQuota(string providerName)
    {
        if (!_limits.TryGetValue(providerName, out var limit)) return true;
        var rest = limit.Outcome == CredentialReliabilityOutcome.QuotaExhausted ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
        return DateTime.UtcNow - limit.AtUtc >= rest;
    }
}
