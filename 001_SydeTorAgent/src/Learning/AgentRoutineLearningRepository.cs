/*
 * Defines immutable records for one learned-routine revision and for the revision history under a
 * procedure key, plus an exception type for conflicts.
 */
using SydeTor.Agent.Procedures;
using System;
using System.Collections.Generic;

namespace SydeTor.Agent.Learning;

/// <summary>
/// The trailing optional members default to null, so a revision can be built from only the
/// positional values through State.
/// </summary>
public sealed record AgentRoutineLearningRevision(
    Guid Id,
    Guid? ParentRevisionId,
    int Sequence,
    AgentLearnedPractice Practice,
    string BindingFingerprint,
    string ToolFingerprint,
    string PreconditionsFingerprint,
    AgentRoutineSafetyFingerprint Safety,
    DateTimeOffset CreatedAtUtc,
    AgentRoutineLearningRevisionState State,
    Guid? CandidateRevisionId = null,
    Guid? AcceptedProcedureRevisionId = null,
    long? AcceptedProcedureHistoryVersion = null,
    AgentProcedureVerification? Verification = null,
    Guid? RevertsRevisionId = null);

/// <summary>
/// Version is a number separate from each revision's Sequence, and ActiveRevisionId may be null.
/// </summary>
public sealed record AgentRoutineLearningHistory(
    AgentProcedureKey Key,
    long Version,
    Guid? ActiveRevisionId,
    IReadOnlyList<AgentRoutineLearningRevision> Revisions);

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that type also catch this one.
/// </summary>
public sealed class AgentRoutineLearningConflictException : InvalidOperationException
{
    public AgentRoutineLearningConflictException(string message)
        : base(message)
    {
    }
}
