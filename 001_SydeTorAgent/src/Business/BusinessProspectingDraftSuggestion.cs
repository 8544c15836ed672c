/*
 * Carries a draft subject together with a sourced fact quote and an offer quote.
 */
using System.Text.Json;

namespace SydeTor.Agent.Business;

public sealed record BusinessProspectingDraftSuggestion(
    string Subject,
    string FactSourceId,
    string FactQuote,
    string OfferQuote);
