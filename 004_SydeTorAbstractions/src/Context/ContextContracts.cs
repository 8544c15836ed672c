using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SydeTor.Abstractions.Context;

/// <summary>
/// A request to compile context from the memory graph.
///
/// Callers say *what* they're about to do (<see cref="Purpose"/>) and *who*
/// they are doing it for (<see cref="Audience"/>) — the context pack must
/// adapt what it surfaces to the intersection of the two. A coding agent and a chat
/// app both need context, but they need *different* context.
/// </summary>
public sealed record ContextPackRequest
{
    public required string Purpose { get; init; }

    // Ex. "primary-user", "coding-agent", "creative-writing-agent", "scientific-writing-agent"
    public required string Audience { get; init; }

    // Original current user message. Intent plans and selected concrete hints are
    // ephemeral process data: query text is still PII-classified before persistence.
    public required string Query { get; init; }
    public DateTimeOffset? Now { get; init; }
    public Guid? ProfileId { get; init; }
    public string? ConversationId { get; init; }
    public string? CurrentViewKind { get; init; }
    public string? CurrentViewId { get; init; }
    /// <summary>
    /// Record equality uses each member's own Equals. For the Hints dictionary that is reference
    /// equality, so two requests holding equal hints in separate dictionaries are not equal.
    /// </summary>
    public ContextPolicy Policy { get; init; } = ContextPolicy.Default;

    /// <summary>
    /// Optional ephemeral query plan. This is never persisted; components in the
    /// same orchestration process may reuse the same in-memory plan so primary
    /// requests and pack compilation interpret one natural-language message once.
    /// </summary>
    public ContextQueryPlan? Plan { get; init; }

    // Process-local compiler controls/evidence. Never serialized into audit or memory records.
    public IReadOnlyDictionary<string, string> Hints { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Ranges are rendered with "through", which reads both ends as inclusive.
/// </summary>
public sealed record TemporalGroundingInfo(
    DateTimeOffset Now,
    DateOnly Today,
    DateOnly LastWeekStart,
    DateOnly LastWeekEnd,
    DateOnly PreviousMonthStart,
    DateOnly PreviousMonthEnd,
    string TimeZoneDisplay)
{
    public string LastWeekIsoRange => $"{LastWeekStart:yyyy-MM-dd} through {LastWeekEnd:yyyy-MM-dd}";
    /// <summary>
    /// Only the end date carries a year, so a week crossing into a new year shows its start without
    /// one. Month names follow the current culture.
    /// </summary>
    public string LastWeekDisplayRange => $"{LastWeekStart:MMM d} through {LastWeekEnd:MMM d, yyyy}";
    public string PreviousMonthIsoRange => $"{PreviousMonthStart:yyyy-MM-dd} through {PreviousMonthEnd:yyyy-MM-dd}";
    /// <summary>
    /// Built from PreviousMonthStart alone, so PreviousMonthEnd has no effect on this label.
    /// </summary>
    public string PreviousMonthDisplayRange => PreviousMonthStart.ToString("MMMM yyyy");
};

/// <summary>
/// A resolved time expression from a message. Temporal anchors are process-local
/// intent details and must never be persisted as archive records or memory metadata.
/// </summary>
public sealed record TemporalRequestWindow(
    string Phrase,
    DateOnly Start,
    DateOnly End,
    string IsoRange,
    string DisplayRange,
    bool ShouldSearchNearbyPreviousMonth,
    bool IsStrict = false);
