namespace SydeTor.Agent.Continual;

/// <summary>
/// The verification candidate a transition was computed against. A store applies the transition
/// only while its saved candidate still has this identity; records compare by value.
/// </summary>
public sealed record ContinualVerificationExpectation(
    string? CandidateSha256,
    string? HostCompletionReceiptsSha256 = null);
