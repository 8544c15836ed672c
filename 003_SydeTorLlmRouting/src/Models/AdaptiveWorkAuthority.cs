namespace SydeTor.LlmRouting.Models;

/// <summary>The authority adaptive decisions are made under; a changed digest voids earlier decisions.</summary>
public sealed record AdaptiveWorkAuthority(string Digest, long MissionStateVersion, string Surface);
