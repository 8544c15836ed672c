/*
 * Immutable records for a customer goal request, a website lookup result, a drafted customer and a
 * cited plan source.
 */
using System;

namespace SydeTor.Agent.Business;

/// <summary>
/// Only Goal is required; a request defaults to no website, AI enabled and a research budget of 3.
/// </summary>
public sealed record BusinessCustomerGoalRequest(
    string Goal,
    string? Website = null,
    bool UseAi = true,
    int ResearchBudget = 3);

public sealed record BusinessWebsiteSuggestion(
    bool Ok,
    string? Website = null,
    string? Source = null,
    string? Error = null);

/// <summary>
/// Record equality compares FitPhrases by array reference, not by its contents.
/// </summary>
public sealed record BusinessCustomerDraft(
    string Name,
    BusinessKind Kind,
    string Offer,
    string Audience,
    string SearchQuery,
    string[] FitPhrases);

public sealed record BusinessCustomerPlanSource(
    string Id,
    string Label,
    string Reference,
    string? Quote = null,
    DateTimeOffset? ObservedAtUtc = null);
