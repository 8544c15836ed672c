using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SydeTor.Agent.BusinessScenarios;

/// <summary>
/// An upstream source reference: identity metadata (id, title, URL, retrieval time) and the scope it is used for.
/// </summary>
public sealed record BusinessScenarioReference(
    string SourceId,
    string Title,
    string Url,
    DateTimeOffset RetrievedAtUtc,
    string UseScope);

/// <summary>
/// A scenario event injected by a supplement.
///
/// Evidence contains JSON data. DeliveryEvidence is optional simulated delivery proof.
/// </summary>
public sealed record BusinessScenarioEvent(
    string EventId,
    BusinessScenarioEventKind Kind,
    DateTimeOffset OccurredAtUtc,
    BusinessScenarioSource Source,
    IReadOnlyList<string> DependsOn,
    JsonElement Evidence,
    SimulatedDeliveryEvidence? DeliveryEvidence = null);

/// <summary>
/// Identifies where an event came from by source id, source type and an optional URI.
/// </summary>
public sealed record BusinessScenarioSource(
    string SourceId,
    string SourceType,
    string? Uri = null);

/// <summary>
/// Simulated delivery proof for a product.
/// </summary>
public sealed record SimulatedDeliveryEvidence(
    string OperationId,
    SimulatedDeliveryStatus Status,
    string Recipient,
    string Subject,
    string Body,
    IReadOnlyList<string> SourceEventIds,
    IReadOnlyList<string> AttachmentSourceIds,
    string SimulationLabel);

/// <summary>A versioned supplement file holding the events injected into a scenario.</summary>
public sealed record BusinessScenarioSupplement(
    int SchemaVersion,
    string ScenarioId,
    IReadOnlyList<BusinessScenarioEvent> InjectedEvents);
