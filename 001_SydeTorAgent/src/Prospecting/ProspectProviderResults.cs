using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;

namespace SydeTor.Agent.Prospecting
{
    /// <summary>
    /// Optional technology evidence for a prospect. Confidence calibration remains external.
    /// </summary>
    public sealed record ProspectTechnology(
        string Name,
        string Category,
        string ProviderId,
        string SourceReference,
        DateTimeOffset RetrievedAt,
        DateTimeOffset? ObservedAt = null);

    public sealed record ProspectEmailResult(
        string Email,
        string Status,
        string ProviderId,
        double? Confidence,
        ProspectAssertion[] Assertions);

    /// <summary>Bounded, secret-free fail-closed read attempt accounting.</summary>
    public sealed record ProspectPageAttempt(string Url, string Outcome);

    public sealed record ProspectDiscoveryCoverage(
        int SearchHits,
        int PagesRead,
        int ReadFailures,
        int NoFit)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProspectPageAttempt[] Attempts { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int ContactPagesRead { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int ContactReadFailures { get; init; }
    }

    public sealed record ProspectPage<T>(
        IReadOnlyList<T> Items,
        string NextCursor = null,
        long? Total = null)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProspectDiscoveryCoverage DiscoveryCoverage { get; init; }
    }

    /// <summary>
    /// Public failures are categorical; upstream messages, URLs and credentials never leak.
    /// </summary>
    public sealed class ProspectProviderException : Exception
    {
        public string ProviderId { get; }
        public ProspectProviderError Category { get; }
        public TimeSpan? RetryAfter { get; }

        public ProspectProviderException(string providerId, ProspectProviderError category, TimeSpan? retryAfter = null)
            : base($"Prospecting provider '{providerId}' failed: {category}.")
        {
            ProviderId = providerId;
            Category = category;
            RetryAfter = retryAfter;
        }

        /// <summary>Cost/fraud guard: true only for a pre-send safety fence.</summary>
        public bool NoExternalEffect { get; init; }
    }

    /// <summary>
    /// Applies host-owned cache identity without letting a specific provider weaken the
    /// reusable cross-provider age/no-receipt/category policy.
    /// </summary>
    public static class ProspectProviderCachePolicy
    {
        public static string Material(string legacyMaterial, ProspectProviderMetadata provider)
        {
            var semanticVersion = provider.CacheSemanticVersion;
            if (string.IsNullOrEmpty(semanticVersion)) return legacyMaterial;
            if (semanticVersion.Length > 80 || semanticVersion.Any(c =>
                    !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')) {
                throw new InvalidOperationException(
                    "A provider cache semantic version must be a bounded host-owned identity.");
            }

            return legacyMaterial + "\ncache-semantics=" + semanticVersion;
        }
    }
}
