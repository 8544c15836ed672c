/*
 * Three sealed positional records whose constructor parameters become init-only properties, so
 * each summary is fixed once built.
 */
namespace SydeTor.Agent.Manager;

public sealed record ManagerScheduleSummary(
    Guid Id,
    string Name,
    string CronExpression,
    bool IsEnabled,
    DateTimeOffset? NextRunUtc,
    string LastSummary);

public sealed record ManagerWatchSummary(
    Guid Id,
    string Summary,
    bool IsActive);

/// <summary>
/// Unlike the other two records, this one is identified by a string task id rather than a Guid.
/// </summary>
public sealed record ManagerPendingDecisionSummary(
    string TaskId,
    string Title,
    string SourceAgent,
    DateTimeOffset CreatedAtUtc);
