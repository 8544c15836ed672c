/*
 * Holds one criterion's assessed status, optional score, and optional source reference and quote.
 */
namespace SydeTor.Agent.Prospecting;

public sealed record ProspectCriterionAssessment(string Criterion, string Status, int? Score, string? SourceReference = null, string? Quote = null);
