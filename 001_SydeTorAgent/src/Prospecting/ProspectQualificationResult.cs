/*
 * An immutable record carrying one prospect qualification outcome: a possibly absent score, its
 * reasoning, per-criterion assessments and version metadata.
 */
using System;

namespace SydeTor.Agent.Prospecting;

/// <summary>
/// EvidenceVersion and Similarity default to null, so callers can leave them out.
/// </summary>
public sealed record ProspectQualificationResult(
    int? Score,
    string Method,
    string Explanation,
    ProspectCriterionAssessment[] Criteria,
    string[] Unknowns,
    string[] SourceReferences,
    string Model,
    string PromptVersion,
    string CriteriaVersion,
    DateTimeOffset EvaluatedAt,
    string? EvidenceVersion = null,
    ProspectSimilarityResult? Similarity = null);
