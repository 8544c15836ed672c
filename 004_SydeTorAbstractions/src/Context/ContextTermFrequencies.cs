/*
 * Holds per-term document counts for the memory graph and turns them into rarity scores. The
 * constructor normalizes the counts and precomputes a fallback score. Every query goes through
 * TryGetDocumentFrequency, which adds simple plural matching, so the IDF, ratio and absence checks
 * all agree on which terms count as known. With no documents, every lookup fails and IDF is a flat
 * 1.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Abstractions.Context;

/// <summary>
/// Corpus statistics for context term selection. We care how rare hints are in this
/// memory graph, not across the whole language.
/// </summary>
public sealed class ContextTermFrequencies
{
    private readonly Dictionary<string, long> _documentFrequencies;
    private readonly double _neutralFallbackIdf;

    public ContextTermFrequencies(
        long totalDocuments,
        IReadOnlyDictionary<string, long>? documentFrequencies = null,
        bool isCompleteCorpus = true)
    {
        TotalDocuments = Math.Max(0, totalDocuments);
        // An empty corpus is never reported as complete, whatever the caller passes.
        IsCompleteCorpus = HasCorpus && isCompleteCorpus;
        _documentFrequencies = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        if (documentFrequencies is not null)
        {
            foreach (var (term, count) in documentFrequencies)
            {
                if (string.IsNullOrWhiteSpace(term))
                {
                    continue;
                }

                // Keys are trimmed and compared case-insensitively, so entries that collide after
                // trimming or case folding keep the last count seen; negative counts become zero.
                _documentFrequencies[term.Trim()] = Math.Max(0, count);
            }
        }

        // This equals treating an unknown term as occurring in sqrt(N+1) documents. For N = 99 it
        // gives log(1 + 100/11) ≈ 2.31, between a never-seen term (log 101 ≈ 4.62) and one in
        // every document (log 2 ≈ 0.69).
        _neutralFallbackIdf = HasCorpus
            ? Math.Log(1d + ((TotalDocuments + 1d) / (Math.Sqrt(TotalDocuments + 1d) + 1d)))
            : 1d;
    }

    public long TotalDocuments { get; }

    public bool HasCorpus => TotalDocuments > 0;

    public bool IsCompleteCorpus { get; }

    public IReadOnlyDictionary<string, long> DocumentFrequencies => _documentFrequencies;

    public bool TryGetDocumentFrequency(string term, out long documentFrequency)
    {
        documentFrequency = 0;
        if (!HasCorpus || string.IsNullOrWhiteSpace(term))
        {
            return false;
        }

        var normalized = term.Trim();
        if (_documentFrequencies.TryGetValue(normalized, out documentFrequency))
        {
            return true;
        }

        // Fall back to regular English pluralization when the exact term is not counted.
        if (normalized.Length >= 4)
        {
            // The lookups try the plural first, then strip a trailing "s", then "es"; for "boxes"
            // they are "boxess", "boxe", then "box". Terms under four characters get exact matches
            // only.
            if (_documentFrequencies.TryGetValue(normalized + "s", out documentFrequency))
            {
                return true;
            }

            if (normalized.EndsWith("s", StringComparison.OrdinalIgnoreCase)
                && _documentFrequencies.TryGetValue(normalized[..^1], out documentFrequency))
            {
                return true;
            }

            if (normalized.EndsWith("es", StringComparison.OrdinalIgnoreCase)
                && normalized.Length >= 5
                && _documentFrequencies.TryGetValue(normalized[..^2], out documentFrequency))
            {
                return true;
            }
        }

        return false;
    }

    public long GetDocumentFrequency(string term)
    {
        return TryGetDocumentFrequency(term, out var documentFrequency)
            ? documentFrequency
            : 0;
    }

    public bool IsConfirmedAbsent(string term)
    {
        // Only an explicit zero count proves absence; a term missing from the table returns false
        // even in a complete corpus.
        return IsCompleteCorpus
            && TryGetDocumentFrequency(term, out var documentFrequency)
            && documentFrequency == 0;
    }

    public double InverseDocumentFrequency(string term)
    {
        if (!HasCorpus)
        {
            return 1;
        }

        if (!TryGetDocumentFrequency(term, out var documentFrequency))
        {
            return _neutralFallbackIdf;
        }

        // Capping the count at N keeps (N+1)/(df+1) at least 1, so IDF never drops below log 2.
        var boundedFrequency = Math.Min(TotalDocuments, Math.Max(0, documentFrequency));
        return Math.Log(1d + ((TotalDocuments + 1d) / (boundedFrequency + 1d)));
    }

    public double DocumentFrequencyRatio(string term)
    {
        if (!HasCorpus || !TryGetDocumentFrequency(term, out var documentFrequency))
        {
            return 0;
        }

        var boundedFrequency = Math.Min(TotalDocuments, Math.Max(0, documentFrequency));
        return Math.Clamp((double)boundedFrequency / TotalDocuments, 0d, 1d);
    }

    /// <summary>
    /// With TotalDocuments at 0, every lookup fails, IDF is 1 and the ratio is 0.
    /// </summary>
    public static ContextTermFrequencies Empty { get; } =
        new(0, new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase), isCompleteCorpus: false);
}
