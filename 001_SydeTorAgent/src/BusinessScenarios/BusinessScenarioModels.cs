/*
 * Immutable positional records nest to form one business scenario: the document holds a profile
 * and three event lists, and the profile holds the owner, roles, offers and references. Record
 * equality compares list members by reference, not by content.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.BusinessScenarios;

/// <summary>
/// A portable description of a small business and its staged runtime evidence.
/// </summary>
public sealed record BusinessScenarioDocument(
    int SchemaVersion,
    string ScenarioId,
    BusinessScenarioProfile Business,
    IReadOnlyList<BusinessScenarioEvent> SeedEvents,
    IReadOnlyList<BusinessScenarioEvent> InjectedEvents,
    IReadOnlyList<BusinessScenarioEvent> AgentOutputEvents);

/// <summary>
/// TimeZone and WebsiteUrl are plain strings; nothing here checks their format.
/// </summary>
public sealed record BusinessScenarioProfile(
    string BusinessId,
    string Name,
    string BusinessType,
    string TimeZone,
    string WebsiteUrl,
    BusinessScenarioOwnerIdentity Owner,
    IReadOnlyList<BusinessScenarioRole> Roles,
    IReadOnlyList<BusinessScenarioOffer> Offers,
    IReadOnlyList<BusinessScenarioReference> PublicReferences);

public sealed record BusinessScenarioOwnerIdentity(
    string DisplayName,
    string WorkEmail,
    string PersonalAccountPolicy);

/// <summary>
/// OwnerDecisions is a list of plain strings kept beside the role's RoutineScope.
/// </summary>
public sealed record BusinessScenarioRole(
    string RoleId,
    string Title,
    string RoutineScope,
    IReadOnlyList<string> OwnerDecisions);

public sealed record BusinessScenarioOffer(
    string OfferId,
    string Name,
    string Description);
