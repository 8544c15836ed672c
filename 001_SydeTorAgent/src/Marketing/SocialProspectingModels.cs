/*
 * Immutable records holding a social profile, the query evidence that matched it, a set of
 * followed ids, follow outcomes and a cycle's summary counts.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Agent.Marketing;

public sealed record SocialPerson(string Id, string Handle, string Name, string Bio, bool Protected = false)
{
    public string Url => "https://x.com/" + Handle;
}

public sealed record SocialProspectEvidence(
    SocialPerson Person, string Query, string[] MatchedPhrases, DateTimeOffset ObservedAt);

public sealed record SocialFollowing(IReadOnlySet<string> Ids, bool Complete);

public sealed record SocialFollowOutcome(SocialFollowState State, string Detail);

public sealed record SocialProspectWork(Guid Id, string TargetId, SocialFollowState State);

public sealed record SocialCycleResult(
    int Researched,
    int Matched,
    int Following,
    int Pending,
    int Uncertain,
    string Detail);
