/*
 * Ranks chat model candidates into refusal tiers for a fallback cascade. Non-local candidates
 * without a reduced-refusal signal come first, then non-local ones with it, then local models in
 * the order abliterated, uncensored, other. Locality is decided from the provider name alone, and
 * behavior comes from LocalModelBehaviors.Classify on the model name. OrderForRefusal applies
 * these tiers to any candidate type through two accessors. SelectBestLocalAbliteratedModel picks
 * one installed local model, skipping embedding models and names already tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting;

/// <summary>
/// Modell-übergreifende Cascade-Pool-Regeln: Cloud-Kandidaten ohne Refusal-Signal zuerst,
/// danach Cloud-Kandidaten mit Refusal-Signal, dann lokale Modelle.
/// </summary>
public static class LlmRefusalCascadePolicy
{
    /// <summary>Lokale Provider: Ollama-Kanal, LM Studio, Foundry Local und Local.</summary>
    public static bool IsLocalProvider(string provider)
    {
        // A null or blank provider counts as non-local, so it lands in tier 0 or 1.
        if (string.IsNullOrWhiteSpace(provider))
            return false;

        // Only the Ollama test goes through the canonical channel mapping; the other three names
        // must match exactly apart from case.
        return string.Equals(
                   LlmRouteSurvivalSetValidation.CanonicalExecutionChannel(provider),
                   "ollama",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(provider, "LMStudio",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(provider, "FoundryLocal",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(provider, "Local",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Embedding-Modelle dürfen nie aus der Chat-Refusal-Cascade ausgewählt werden.</summary>
    public static bool IsEmbeddingModelName(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return false;

        // These are plain substring tests, so a name such as "nomic-embed-text" is excluded
        // wherever the marker appears in it.
        return model.Contains("embed", StringComparison.OrdinalIgnoreCase)
               || model.Contains("bge-", StringComparison.OrdinalIgnoreCase)
               || model.Contains("e5-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cloud-Kandidat mit Refusal-Signal: Venice oder ein als reduced-refusal klassifiziertes Modell.
    /// </summary>
    public static bool IsCloudReducedRefusal(string provider, string model)
    {
        if (IsLocalProvider(provider))
            return false;

        if (string.Equals(provider?.Trim(), "Venice", StringComparison.OrdinalIgnoreCase))
            return true;

        return !string.IsNullOrWhiteSpace(model)
               && LocalModelBehaviors.Classify(model).ReducedRefusal;
    }

    /// <summary>
    /// Tier 0 = Cloud sonstige, Tier 1 = Cloud mit Refusal-Signal, Tier 2 = lokaler abliterated,
    /// Tier 3 = lokaler uncensored, Tier 4 = lokaler sonstiger.
    /// </summary>
    public static int RefusalTier(string provider, string model)
    {
        if (IsLocalProvider(provider))
        {
            // A blank model classifies as Unknown and so ends in tier 4.
            var behavior = string.IsNullOrWhiteSpace(model)
                ? LocalModelBehavior.Unknown
                : LocalModelBehaviors.Classify(model).Behavior;

            return behavior switch
            {
                LocalModelBehavior.Abliterated => 2,
                LocalModelBehavior.Uncensored => 3,
                _ => 4,
            };
        }

        return IsCloudReducedRefusal(provider, model) ? 1 : 0;
    }

    /// <summary>
    /// OrderBy is a stable sort, so candidates in the same tier keep their input order; the result
    /// is materialized once into an array.
    /// </summary>
    public static IReadOnlyList<T> OrderForRefusal<T>(
        IEnumerable<T> candidates,
        Func<T, string> getProvider,
        Func<T, string> getModel)
        => candidates
            .OrderBy(item => RefusalTier(getProvider(item), getModel(item)))
            .ToArray();

    public static string? SelectBestLocalAbliteratedModel(
        IEnumerable<string> installedModels,
        Func<string, bool>? isAlreadyTried = null)
    {
        // Classification uses the untrimmed name while the returned name is trimmed. Abliterated
        // matches come before other reduced-refusal ones, ties keep installed order, and null is
        // returned when nothing qualifies.
        return installedModels
            .Where(model => !string.IsNullOrWhiteSpace(model) && !IsEmbeddingModelName(model))
            .Where(model => isAlreadyTried == null || !isAlreadyTried(model))
            .Select(model => (Model: model.Trim(), Classification: LocalModelBehaviors.Classify(model)))
            .Where(entry => entry.Classification.ReducedRefusal)
            .OrderBy(entry => entry.Classification.Behavior == LocalModelBehavior.Abliterated ? 0 : 1)
            .Select(entry => entry.Model)
            .FirstOrDefault();
    }
}
