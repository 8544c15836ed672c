/*
 * The capability evidence Model Scout has shown the router, kept per route for the life of the
 * process. Every routed recommendation records its candidates here, so later guards and
 * replacement searches judge a route by the same evidence the Scout ranked it on. RouteEvidence
 * applies the catalog's limits to Hugging Face routes, which may only run when the catalog lists
 * them and does not block them.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Catalog;

public sealed record ModelScoutEvidence(
    string Provider,
    string Model,
    decimal CapabilityScore,
    ModelScoutCapabilityEvidenceKind Kind,
    string? FunctionType,
    DateTime? ExpiresAtUtc,
    bool IsCurrent,
    decimal? EstimatedCostUsd)
{
    public bool MeetsCapabilityEnvelope(ModelScoutCapabilityEnvelope envelope) => envelope.Admits(CapabilityScore, Kind);

    /// <summary>True when the evidence is current and, if it names a function, names this one and has not expired.</summary>
    public bool IsCurrentFor(string functionType, DateTime nowUtc)
        => IsCurrent
           && (FunctionType is null || string.Equals(FunctionType, functionType, StringComparison.OrdinalIgnoreCase))
           && (ExpiresAtUtc is null || ExpiresAtUtc > nowUtc);
}

public static class ModelScoutEvidenceCatalog
{
    private static readonly ConcurrentDictionary<string, ModelScoutEvidence> Evidence = new(StringComparer.OrdinalIgnoreCase);

    public static void Record(ModelScoutCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        Evidence[Key(candidate.Provider, candidate.Model)] = new ModelScoutEvidence(
            candidate.Provider,
            candidate.Model,
            candidate.CapabilityScore,
            candidate.CapabilityEvidenceKind,
            candidate.FunctionEvidence?.FunctionType ?? candidate.EvidenceFunctionType,
            candidate.FunctionEvidence?.ExpiresAtUtc ?? candidate.EvidenceExpiresAtUtc,
            candidate.IsEvidenceCurrent,
            candidate.EstimatedCostUsd);
    }

    public static ModelScoutEvidence? Find(string provider, string model)
        => Evidence.TryGetValue(Key(provider, model), out var evidence) ? evidence : null;

    private static string Key(string provider, string model)
        => $"{OllamaProviderFamily.CanonicalCatalogName(provider.Trim())}\u001f{model.Trim()}";
}

public static class RouteEvidence
{
    /// <summary>
    /// Marks a Hugging Face candidate ineligible when the catalog does not list it or blocks it,
    /// and selects the best candidate that is still eligible. Other providers pass unchanged.
    /// </summary>
    public static ModelScoutRecommendationDecision ApplyHuggingFaceLimitsWithPolicy(ModelScoutRecommendationDecision decision, ModelCatalogDocument? catalog)
    {
        var ranked = decision.Ranked.Select(item =>
        {
            if (!item.IsEligible || !IsHuggingFace(item.Candidate.Provider)) return item;
            var entry = catalog?.Find(item.Candidate.Provider, item.Candidate.Model);
            return entry is null || entry.Blocked
                ? item with { IsEligible = false, Reason = entry?.BlockReason ?? "Hugging Face routes run only when the model catalog lists them." }
                : item;
        }).ToList();
        return decision with { Ranked = ranked, Selected = ranked.FirstOrDefault(item => item.IsEligible) };
    }

    private static bool IsHuggingFace(string provider)
        => provider.Replace(" ", "", StringComparison.Ordinal).Contains("huggingface", StringComparison.OrdinalIgnoreCase);
}
