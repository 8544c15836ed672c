namespace SydeTor.LlmRouting.Models;

/// <summary>How well the retrieved context backs an adaptive attempt.</summary>
public enum AdaptiveEvidence
{
    NotRequired,
    Sufficient,
    Missing,
    Stale,
    IdentityMismatch,
    Blocking,
    Absent,
    Personal,
    Task,
    Unknown,
    UnindexedCurrent,
}
