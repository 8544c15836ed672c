/*
 * Immutable records that pair each research result, such as a summary, an audience guess, a person
 * or a contact route, with its supporting evidence.
 */
using System;

namespace SydeTor.Agent.Business;

public sealed record BusinessObservedSummary(
    string Text,
    BusinessProspectingEvidence[] Evidence);

/// <summary>
/// IsHypothesis defaults to true, so an instance built without that argument is flagged as a guess.
/// </summary>
public sealed record BusinessAudienceHypothesis(
    string Id,
    string Label,
    string UseCase,
    string PainHypothesis,
    string SearchQuery,
    string[] FitPhrases,
    BusinessProspectingEvidence[] Evidence,
    bool IsHypothesis = true);

public sealed record BusinessProspectDecisionMaker(
    string Name,
    string Role,
    string ProfileUrl,
    BusinessProspectingEvidence[] Evidence);

/// <summary>
/// Holds one evidence item rather than an array, and DeliveryVerified is false unless a caller
/// passes true.
/// </summary>
public sealed record BusinessProspectContactRoute(
    string Value,
    BusinessProspectRouteKind Kind,
    BusinessProspectingEvidence Evidence,
    bool DeliveryVerified = false);

/// <summary>
/// ExistingRecord defaults to false when omitted.
/// </summary>
public sealed record BusinessProspectResearch(
    Guid ProspectId,
    string Name,
    string Domain,
    string Description,
    BusinessProspectingEvidence[] Facts,
    BusinessProspectDecisionMaker[] DecisionMakers,
    BusinessProspectContactRoute[] ContactRoutes,
    string MissingData,
    bool ExistingRecord = false);
