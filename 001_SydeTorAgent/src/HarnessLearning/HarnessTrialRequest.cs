namespace SydeTor.HarnessLearning;

/// <summary>One trial of a candidate harness, bounded to TokenLimit measured tokens.</summary>
public sealed record HarnessTrialRequest(long TokenLimit);
