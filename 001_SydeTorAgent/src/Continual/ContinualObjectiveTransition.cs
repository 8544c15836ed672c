using System;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Both trailing flags default to true, so a transition clears the current tool and releases the
/// lease unless the caller passes false.
/// </summary>
public sealed record ContinualObjectiveTransition(
    ContinualObjectiveStatus Status,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset LastProgressAtUtc,
    DateTimeOffset? NextAttemptAtUtc,
    string? LastOutput,
    string? LastFailure,
    string? LastOutputFingerprint,
    string? ContinuationFeedback,
    int ConsecutiveNoProgress,
    bool ClearCurrentTool = true,
    bool ReleaseLease = true)
{
    /// <summary>Exact verification proven by a started action. <see langword="null" /> preserves evidence from an earlier attempt.</summary>
    public MissionVerificationRun? Verification { get; init; }

    /// <summary>Deterministic verifier candidate that must be run on the observed terminal worktree.</summary>
    public ContinualVerificationExpectation? ExpectedVerificationCandidate { get; init; }

    /// <summary>Retain the already-sealed candidate without cancelling the settling process.</summary>
    public bool RetainVerificationCandidate { get; init; }

    public bool ClearVerificationCandidate { get; init; }

    /// <summary>Record stable evidence while the objective remains loaded, leased, and ready for continued authored work.</summary>
    public bool ContinueSettledWork { get; init; }

    /// <summary>
    /// Null is omitted when serializing, so records without a hold kind carry no such property;
    /// reading them back leaves it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ContinualRetainedVerificationHoldKind? RetainedHoldKind { get; init; }
}
