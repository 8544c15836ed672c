/*
 * Three immutable records that carry outreach results: today's warm-up allowance, an
 * infrastructure and cost estimate, and a copy lint verdict. They only hold values, with no
 * methods or checks, so whoever builds them must keep related fields consistent.
 */
using System.Collections.Generic;

namespace SydeTor.Agent.Outreach;

/// <summary>
/// The record does not check that IsWarmupComplete agrees with WarmupDayNumber and
/// RequiredWarmupDays, so it accepts any combination.
/// </summary>
public sealed record OutreachWarmupAllowance(
    int WarmupDayNumber,
    int RequiredWarmupDays,
    bool IsWarmupComplete,
    int ConfiguredDailyCap,
    int EffectiveColdSendLimitToday,
    int RecommendedWarmupEmailsToday,
    string StageSummary);

/// <summary>
/// TotalFixedMonthlyUsd is stored as given and is not summed here from the monthly cost fields.
/// Verification is priced per thousand rather than per month.
/// </summary>
public sealed record OutreachInfrastructureEstimate(
    int SecondaryDomains,
    int TotalInboxes,
    int PerInboxDailyCap,
    int SafeDailyColdEmails,
    int SafeMonthlyColdEmails,
    decimal EstimatedDomainsMonthlyUsd,
    decimal EstimatedMailboxesMonthlyUsd,
    decimal EstimatedSequencerMonthlyUsd,
    decimal EstimatedVerificationPerThousandUsd,
    decimal TotalFixedMonthlyUsd,
    string Summary);

/// <summary>
/// CanSaveAndSend is stored as given and is not derived here from BlockingErrors or the word
/// limits.
/// </summary>
public sealed record ColdCopyLintReport(
    bool IsPlainTextClean,
    bool WithinRecommendedWordLimit,
    bool CanSaveAndSend,
    int WordCount,
    int RecommendedMaxWords,
    int HardMaxWords,
    bool EndsWithQuestion,
    IReadOnlyList<string> MergeTokensUsed,
    IReadOnlyList<string> BlockingErrors,
    IReadOnlyList<string> CoachingWarnings);
