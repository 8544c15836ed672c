/*
 * Record shapes for CRM ontology lookups. They cover listing object types, viewing one object with
 * its schema and available actions, and resolving a client by e-mail or phone into a status with
 * either one match or a list of ambiguous contacts.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Ontology;

namespace SydeTor.Abstractions.Crm;

/// <summary>Ontology object types available in the CRM context.</summary>
public sealed record CrmOntologyTypesResponse(IReadOnlyList<ObjectTypeSchema> Types);

/// <summary>
/// Pairs one object view with its type schema and the actions reported as available for it.
/// </summary>
public sealed record CrmOntologyObjectResponse(
    ObjectView ObjectView,
    ObjectTypeSchema Schema,
    IReadOnlyList<ObjectActionAvailability> Actions);

public sealed record CrmClientResolveRequest(
    string? Email = null,
    string? Phone = null,
    int MaxLinkedRecords = 10);

/// <summary>A resolved CRM Contact and the objects linked to it.</summary>
public sealed record CrmClientResolveMatch(ObjectView Contact, IReadOnlyList<ObjectView> LinkedObjects);

/// <summary>Result of resolving a client by e-mail or phone, with an optional match or ambiguous contacts.</summary>
public sealed record CrmClientResolveResponse(
    string Status,
    string? Message = null,
    CrmClientResolveMatch? Match = null,
    IReadOnlyList<ObjectRef>? AmbiguousContacts = null);
