/*
 * Validates and identifies bounded public-web prospect research that a marketing worker asks the
 * CRM to run, and checks the receipts the CRM reads back. A request's research id is derived by
 * hashing its goal, campaign, worker run and recovery attempt, so a request with another id is
 * rejected. Receipts are tied to their request by comparing SHA-256 hashes of the serialized
 * request, and are size- and count-limited before any field is trusted. Completion checks then
 * require that the coverage counters account for every candidate before results, or a zero-result
 * outcome, are accepted. A recovery request can only be built from a validated, finished, empty
 * receipt, with a new query and no looser limits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Prospecting;
namespace SydeTor.Agent.Marketing;

/// <summary>
/// Stateless rules shared by the start and read tools; every check throws instead of returning
/// false, so callers reach the next step only with a conforming request or receipt.
/// </summary>
public static class MarketingResearchPolicy
{
    public const string StartTool = "crm.marketing_research_start";
    public const string ReadTool = "crm.marketing_research_read";
    public const string Capability = "research-receipts.v1";
    public const string RecoveryCapability = "research-recovery.v1";
    /// <summary>
    /// Upper bound for RecoveryAttempt: a prior receipt can recover only below it, so a derived
    /// request never exceeds it.
    /// </summary>
    public const int MaximumRecoveryAttempts = 6;
    /// <summary>
    /// Compared with the UTF-8 JSON size of the whole receipt, including any attached
    /// CurrentMatches.
    /// </summary>
    public const int MaximumReceiptBytes = 32 * 1024;
    public const int MaximumHistoryBytes = 256 * 1024;

    /// <summary>
    /// The first 16 bytes of the SHA-256 hash become the Guid, so equal inputs always give the same
    /// id. Attempt 0 adds no suffix, while attempt 2 appends ":recovery:2", giving a different id
    /// for each recovery of the same worker run.
    /// </summary>
    public static Guid ResearchId(Guid goalId, Guid campaignId, Guid workerRunId, int recoveryAttempt = 0)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"marketing-research.v1:{goalId:N}:{campaignId:N}:{workerRunId:N}{(recoveryAttempt == 0 ? "" : $":recovery:{recoveryAttempt}")}"))[..16]);

    /// <summary>
    /// Recovery is allowed only for a finished run that saved nothing: every execution has
    /// CompletedAt set and ended in a settled state. Any match, any pending execution or an empty
    /// execution list blocks it.
    /// </summary>
    public static bool CanRecover(MarketingResearchReceipt receipt)
        => receipt.Status is "NeedsReview" or "Failed" &&
           receipt.Matches.Length == 0 && receipt.Executions.Length > 0 &&
           receipt.Executions.All(item => item.CompletedAt is not null &&
               (item.Status is "Completed" or "NoData" or "Failed" || IsFinishedPublicReadFailure(item))) &&
           receipt.Request.RecoveryAttempt < MaximumRecoveryAttempts;

    /// <summary>
    /// An Unavailable public-web Discover marked Uncertain still counts as finished for recovery,
    /// but RequireCompleted rejects it.
    /// </summary>
    private static bool IsFinishedPublicReadFailure(MarketingResearchExecution item)
        => item.ProviderId == "public-web" && item.Operation == "Discover" &&
           item.Status == "Uncertain" && item.ErrorCategory == "Unavailable";

    public static MarketingResearchRequest Recovery(
        MarketingResearchReceipt prior,
        ProspectSearchSpec criteria)
    {
        // The prior receipt is validated against its own request, so a malformed or oversized
        // receipt throws before the recovery rules run.
        ValidateReceipt(prior.Request, prior);
        // The new query must differ from the old one after trimming, ignoring case. Its limit may
        // not grow, and every previously excluded domain must still be excluded; extra exclusions
        // are allowed.
        if (!CanRecover(prior) ||
            criteria.Query.Trim().Equals(prior.Request.Criteria.Query.Trim(), StringComparison.OrdinalIgnoreCase) ||
            criteria.Limit > prior.Request.Criteria.Limit ||
            prior.Request.Criteria.ExcludedDomains.Except(criteria.ExcludedDomains, StringComparer.OrdinalIgnoreCase).Any())
            throw new InvalidOperationException("The earlier search must be finished with no saved prospects before a bounded recovery search can start.");
        // Example: a prior attempt of 2 gives attempt 3. CanRecover already required the prior
        // attempt to be below 6, so this never exceeds the maximum.
        int attempt = prior.Request.RecoveryAttempt + 1;
        // Goal, campaign, worker run and binding carry over from the prior request; only the
        // attempt, the criteria and the recomputed id change.
        var request = prior.Request with
        {
            RecoveryAttempt = attempt,
            Criteria = criteria,
            ResearchId = ResearchId(prior.Request.GoalId, prior.Request.CampaignId, prior.Request.WorkerRunId, attempt)
        };
        // Rechecks the new criteria against the bounded-query rules, since the caller supplied
        // them.
        ValidateRequest(request);
        return request;
    }

    public static string RequestHash(MarketingResearchRequest request)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, MarketingCoordinationPolicy.Json)));

    /// <summary>
    /// CurrentMatches is set to null and then omitted by its JsonIgnore, so a fresh read-through
    /// never changes the receipt hash.
    /// </summary>
    public static string ReceiptHash(MarketingResearchReceipt receipt)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(receipt with { CurrentMatches = null }, MarketingCoordinationPolicy.Json)));

    public static void ValidateRequest(MarketingResearchRequest request)
    {
        // Recomputing the id from the request's own fields rejects a request whose ResearchId
        // belongs to another worker run or attempt.
        if (request is null || request.Binding is null || request.Criteria is null ||
            request.GoalId == Guid.Empty || request.CampaignId == Guid.Empty ||
            request.WorkerRunId == Guid.Empty ||
            request.RecoveryAttempt is < 0 or > MaximumRecoveryAttempts ||
            request.ResearchId != ResearchId(request.GoalId, request.CampaignId, request.WorkerRunId, request.RecoveryAttempt))
            throw new ArgumentException("Research must belong to this exact marketing worker.");
        request.Criteria.Validate();
        var criteria = request.Criteria;
        // Only a free-text query, keywords, excluded domains and a limit of 1 to 5 are accepted.
        // Any industry, location, size, revenue, score, email or lookalike filter is rejected
        // rather than ignored.
        if (string.IsNullOrWhiteSpace(criteria.Query) || criteria.Query.Length > 1000 ||
            criteria.Query.Any(char.IsControl) || criteria.Limit is < 1 or > 5 ||
            criteria.Keywords.Length > 8 || criteria.Keywords.Any(value => value.Length > 100) ||
            criteria.ExcludedDomains.Length > 8 || criteria.Industries.Length != 0 ||
            criteria.ExcludedIndustries.Length != 0 || criteria.Locations.Length != 0 ||
            criteria.Technologies.Length != 0 || criteria.Titles.Length != 0 ||
            criteria.Signals.Length != 0 || criteria.MinEmployees.HasValue ||
            criteria.MaxEmployees.HasValue || criteria.MinRevenue.HasValue ||
            criteria.MaxRevenue.HasValue || criteria.MinimumScore != 0 ||
            criteria.RequireEmail || criteria.SimilarToDomain is not null)
            throw new ArgumentException("Use a bounded public search query, up to eight keywords/excluded domains and at most five results. Other filters need separate evidence.");
    }

    public static void ValidateReceipt(MarketingResearchRequest expected, MarketingResearchReceipt receipt)
    {
        ValidateRequest(expected);
        // The request hash is compared twice: once from the embedded request and once against the
        // stored RequestHash. A receipt with either one altered fails. AcceptedAt may be up to one
        // minute ahead of this machine's clock.
        if (receipt is null || receipt.Request is null ||
            RequestHash(receipt.Request) != RequestHash(expected) ||
            receipt.RequestHash != RequestHash(expected) ||
            receipt.CampaignRevision < 1 ||
            receipt.AcceptedAt == default || receipt.AcceptedAt > DateTimeOffset.UtcNow.AddMinutes(1) ||
            receipt.Executions is null || receipt.Matches is null ||
            receipt.Executions.Length > 8 ||
            receipt.Executions.Any(item => item is null) ||
            receipt.Matches.Length > expected.Criteria.Limit ||
            receipt.Error?.Length > 500 ||
            receipt.Coverage?.Attempts is { Length: > 10 } ||
            receipt.Coverage?.Attempts?.Any(attempt => attempt is null || attempt.Url.Length > 2048 ||
                !LeadResearchUrlPolicy.TryGetBusinessUri(attempt.Url, out _) || string.IsNullOrWhiteSpace(attempt.Outcome) || attempt.Outcome.Length > 160) == true ||
            receipt.Matches.Any(match => match is null || match.ProspectId == Guid.Empty ||
                string.IsNullOrWhiteSpace(match.Domain) || match.Domain.Length > 253 ||
                !LeadResearchUrlPolicy.TryGetBusinessUri(match.SourceUrl, out _) ||
                match.HandoffStatus is not ("NeedsContactRoute" or "ReadyForReview" or "HandedOff")) ||
            receipt.Matches.Select(match => match.ProspectId).Distinct().Count() != receipt.Matches.Length ||
            JsonSerializer.SerializeToUtf8Bytes(receipt, MarketingCoordinationPolicy.Json).Length > MaximumReceiptBytes)
            throw new InvalidOperationException("CRM research readback does not match this exact bounded worker request.");
        // CurrentMatches must pair one-to-one with saved matches by prospect id, domain and source
        // URL; only the handoff status may differ from the saved one.
        if (receipt.CurrentMatches is { } current && (current.Length != receipt.Matches.Length ||
            current.Any(match => match is null || !receipt.Matches.Any(saved => saved.ProspectId == match.ProspectId &&
                saved.Domain == match.Domain && saved.SourceUrl == match.SourceUrl) ||
                match.HandoffStatus is not ("NeedsContactRoute" or "ReadyForReview" or "HandedOff")) || current.Select(match => match.ProspectId).Distinct().Count() != current.Length))
            throw new InvalidOperationException("Current handoff status does not belong to the saved research prospects.");
    }

    public static void RequireCompleted(MarketingResearchRequest expected, MarketingResearchReceipt receipt)
    {
        // Structural checks run first, so the completion rules below can assume bounded, non-null
        // collections.
        ValidateReceipt(expected, receipt);
        var coverage = receipt.Coverage;
        // CompletedWithIssues may expose leads only when every provider read
        // failure is explicit; cached/earlier/failed results are not zero.
        if (receipt.Status is not ("Completed" or "CompletedWithIssues") ||
            receipt.CompletedAt is null || receipt.CompletedAt < receipt.AcceptedAt || receipt.CompletedAt > DateTimeOffset.UtcNow.AddMinutes(1) ||
            receipt.Executions.Length == 0 ||
            receipt.Executions.Select(item => item.Id).Distinct().Count() != receipt.Executions.Length ||
            receipt.Executions.Any(item => item is null || item.Id == Guid.Empty ||
                item.ProviderId != "public-web" || item.Operation != "Discover" ||
                item.Status is not ("Completed" or "NoData") ||
                item.ErrorCategory is not null || item.StartedAt < receipt.AcceptedAt ||
                item.CompletedAt is not { } finished || finished < item.StartedAt || finished > receipt.CompletedAt) ||
            coverage is null ||
            coverage.SearchHits < 0 || coverage.SearchHits > expected.Criteria.Limit ||
            coverage.PagesRead < 0 || coverage.ReadFailures < 0 || coverage.NoFit < 0 ||
            coverage.ContactPagesRead < 0 || coverage.ContactReadFailures < 0 ||
            coverage.PagesRead + coverage.ReadFailures + coverage.ContactPagesRead + coverage.ContactReadFailures >
                expected.Criteria.Limit ||
            coverage.PagesRead + coverage.ReadFailures > coverage.SearchHits ||
            coverage.NoFit > coverage.PagesRead || receipt.Matches.Length + coverage.NoFit > coverage.PagesRead ||
            // Partial research can only contribute leads; every attempted candidate
            // must have fit evidence or an explicit read failure before CompletedWithIssues/Completed.
            receipt.Status == "CompletedWithIssues" != (coverage.ReadFailures + coverage.ContactReadFailures > 0) ||
            (receipt.Matches.Length == 0 && coverage.SearchHits > 0 && (coverage.PagesRead != coverage.SearchHits || coverage.NoFit != coverage.PagesRead)) ||
            (receipt.Matches.Length == 0 && (coverage.ReadFailures != 0 || receipt.Status != "Completed")))
            throw new InvalidOperationException("Fresh public research is not complete. Provider failures, cached results and earlier work cannot prove a zero-result search.");
    }
}

/// <summary>
/// Server-owned candidate retained by the receipt next to its bounded summary.
/// It feeds only the private handoff/dossier command; it is never model input.
/// </summary>
public sealed record MarketingResearchCandidateEvidence(
    Guid ProspectId,
    string Domain,
    string SourceUrl,
    ProspectCompany Company);

/// <summary>
/// Read-back of one research run. Everything except CurrentMatches feeds ReceiptHash, and the whole
/// record, CurrentMatches included, counts toward the size limit.
/// </summary>
public sealed record MarketingResearchReceipt(
    MarketingResearchRequest Request,
    string RequestHash,
    int CampaignRevision,
    string Status,
    DateTimeOffset AcceptedAt,
    DateTimeOffset? CompletedAt,
    MarketingResearchExecution[] Executions,
    MarketingResearchMatch[] Matches,
    ProspectDiscoveryCoverage Coverage)
{
    /// <summary>Fresh read-through only; never part of the signed receipt.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketingResearchMatch[]? CurrentMatches { get; init; }
    /// <summary>
    /// Omitted when null, so a receipt without an error serializes and hashes the same as one that
    /// never had the property set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }
}
