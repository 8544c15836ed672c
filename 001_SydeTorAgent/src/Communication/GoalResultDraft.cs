namespace SydeTor.Agent.Communication;

/// <summary>A result an agent records for a goal.</summary>
public sealed record GoalResultDraft(GoalResultKind Kind, string Title)
{
    /// <summary>Where the result lives, when it has an address: a public URL, a local path, or another address.</summary>
    public string? Url { get; init; }

    /// <summary>Who the result reaches or speaks to, when a goal's wording fits that.</summary>
    public string? Audience { get; init; }

    /// <summary>A short description of the result: what it is, with its address, measurable facts, or next-step evidence.</summary>
    public string? Summary { get; init; }

    /// <summary>The state of the result.</summary>
    public GoalResultState State { get; init; }

    /// <summary>The result's id at an outside service, when it has one.</summary>
    public string? ExternalId { get; init; }

    /// <summary>When the result happened, in UTC, when known.</summary>
    public DateTimeOffset? OccurredAtUtc { get; init; }

    /// <summary>Evidence for the result (a receipt path or id).</summary>
    public string? Evidence { get; init; }
}
