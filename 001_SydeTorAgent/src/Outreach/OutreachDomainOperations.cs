/*
 * Two positional records carry DNS lookup results and a readiness verdict; both hold data only,
 * with value equality and no validation.
 */
using System.Collections.Generic;

namespace SydeTor.Agent.Outreach;

/// <summary>
/// RedirectStatusCode is nullable, so a missing redirect differs from any real code; list fields
/// compare by reference, so equal contents in separate lists are unequal.
/// </summary>
public sealed record OutreachDomainDnsObservation(
    string SecondaryDomain,
    string PrimaryDomain,
    IReadOnlyList<string> MxHosts,
    IReadOnlyList<string> RootTxtRecords,
    IReadOnlyList<string> DmarcTxtRecords,
    string MatchedDkimSelector,
    string MatchedDkimRecord,
    string TrackingHost,
    string TrackingCnameTarget,
    int? RedirectStatusCode,
    string RedirectLocation);

/// <summary>
/// Each check pairs a bool with a summary string; ReadyForWarmup and ReadyForColdSend are stored
/// values set by the builder, never computed here.
/// </summary>
public sealed record OutreachDomainReadinessReport(
    string SecondaryDomain,
    string PrimaryDomain,
    bool MxConfigured,
    string DetectedMailProvider,
    bool SpfValid,
    string SpfSummary,
    bool DkimValid,
    string DkimSummary,
    bool DmarcValid,
    string DmarcPolicy,
    string DmarcSummary,
    bool RedirectValid,
    string RedirectSummary,
    bool TrackingDomainValid,
    string TrackingDomainSummary,
    bool ReadyForWarmup,
    bool ReadyForColdSend,
    IReadOnlyList<string> Issues,
    IReadOnlyList<RecommendedDnsRecord> RecommendedRecords);
