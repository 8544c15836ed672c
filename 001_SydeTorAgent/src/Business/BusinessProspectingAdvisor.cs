/*
 * Records for a prospecting suggestion: a quoted summary with its source, plus suggested
 * audiences.
 */
namespace SydeTor.Agent.Business;

public sealed record BusinessProspectingSuggestion(
    string SummarySourceId,
    string SummaryQuote,
    BusinessAudienceSuggestion[] Audiences);

/// <summary>
/// Each audience carries its own SourceId and Quote.
/// </summary>
public sealed record BusinessAudienceSuggestion(
    string Label,
    string UseCase,
    string PainHypothesis,
    string SearchQuery,
    string[] FitPhrases,
    string SourceId,
    string Quote);
