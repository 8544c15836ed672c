/*
 * Immutable records that describe one scheduled tool call and its outcome. ScheduledToolRecord
 * holds the call's identity, tool, argument reference, capability, lifecycle state and optional
 * deadline. It also holds an optional result, with Version and UpdatedAtUtc to track changes.
 * ScheduledToolResult carries the content and an error flag, plus flags for dispatch, local
 * completion, cancellation and timeout.
 */
namespace SydeTor.Agent.ToolUseEngine;

using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Abstractions;
using Microsoft.Extensions.Logging;

public sealed record ScheduledToolResult(
    string Content,
    bool IsError,
    bool WasDispatched = false,
    bool LocalProcessCompleted = false,
    bool WasCancelled = false,
    bool TimedOut = false)
{
    /// <summary>
    /// These two flags are not constructor parameters, so they can only be set through object
    /// initializers.
    /// </summary>
    public bool WorkspaceChangeObserved { get; init; }
    public bool PermissionDeniedByUser { get; init; }
}

public sealed record ScheduledToolRecord
{
    /// <summary>
    /// Starts at 1 unless an initializer sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string OperationId { get; init; }
    public required ToolScheduleIdentity Identity { get; init; }
    public required string CallId { get; init; }
    public required string ToolId { get; init; }
    public required string ArgumentsReference { get; init; }
    public required ToolSchedulingCapability Capability { get; init; }
    public ScheduledToolState State { get; init; }
    public DateTimeOffset? DeadlineUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// Null when no outcome is attached to the record.
    /// </summary>
    public ScheduledToolResult? Result { get; init; }
    public long Version { get; init; }
}
