/*
 * Records queued local model requests as immutable rows and groups them into snapshots. Each item
 * holds its owning process, owner, model, workload, current phase and three timestamps; later
 * scheduling fields are set through initializers. A snapshot pairs the items read with a flag
 * saying whether the read was incomplete.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// One local-model lane question or completion in the shared runtime queue.
/// </summary>
public sealed record LocalLlmRuntimeQueueItem(
    string Id,
    int ProcessId,
    DateTime ProcessStartedUtc,
    string Application,
    string OwnerId,
    string Provider,
    string Model,
    LocalLlmWorkloadKind Kind,
    LlmInteractivity Interactivity,
    LlmWorkloadKind Workload,
    LocalLlmRuntimeQueuePhase Phase,
    DateTimeOffset QueuedUtc,
    DateTimeOffset PhaseStartedUtc,
    DateTimeOffset UpdatedUtc)
{
    /// <summary>
    /// Durable row schema version for later migrations.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// Not a constructor parameter, so it stays null unless an object initializer or a
    /// with-expression sets it.
    /// </summary>
    public DateTimeOffset? AdmissionDeadlineUtc { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when no initializer sets it.
    /// </summary>
    public LocalLlmSchedulingClass SchedulingClass { get; init; }

    /// <summary>
    /// Also set only by initializer. It can differ from OwnerId, just as the owner scope can hold a
    /// separate scheduling owner.
    /// </summary>
    public string SchedulingOwnerId { get; init; }
}

/// <summary>Materialized local queue view plus read completeness.</summary>
public sealed record LocalLlmRuntimeQueueSnapshot(
    IReadOnlyList<LocalLlmRuntimeQueueItem> Items,
    bool IsPartial);
