/*
 * Checks whether proposed business customer suggestions and historical simulated artifact
 * references are acceptable, and defines the reply scope record that can carry such a reference. A
 * suggestion passes only if its offer and audience text are quoted from a listed source, its
 * search query and fit phrases pass lead discovery request validation, and every fit phrase
 * appears in the audience or the query. An artifact reference passes only with bounded
 * identifiers, two SHA-256 values, a "simulated" disposition and a UTC timestamp in range.
 */
using SydeTor.Agent.Continual;
using SydeTor.Agent.Marketing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Business;

public sealed record BusinessCustomerSuggestion(
    string Offer,
    string Audience,
    string SearchQuery,
    string[] FitPhrases,
    string OfferSourceId,
    string OfferQuote,
    string AudienceSourceId,
    string AudienceQuote)
{
    public static bool Valid(
        BusinessCustomerSuggestion? value,
        IReadOnlyList<BusinessCustomerPlanSource> sources)
    {
        if (value is null || value.Offer is null || value.Audience is null ||
            value.SearchQuery is null || value.FitPhrases is null ||
            value.Offer.Length > 4000 || value.Audience.Length > 2000)
        {
            return false;
        }

        // Containment is checked in two ordinal steps: the text must be inside its quote, and that
        // quote must be inside the quote of a source with the same id. For example, the offer
        // "bookkeeping" with quote "monthly bookkeeping for clinics" passes only if a source with
        // the matching id quotes that exact sentence; a paraphrase fails.
        bool Supported(string text, string id, string quote) =>
            !string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(quote) && quote.Length <= 4000 &&
            quote.Contains(text, StringComparison.Ordinal) &&
            sources.Any(s => s.Id == id && s.Quote?.Contains(quote, StringComparison.Ordinal) == true);
        if (!Supported(value.Offer, value.OfferSourceId, value.OfferQuote) ||
            !Supported(value.Audience, value.AudienceSourceId, value.AudienceQuote))
        {
            return false;
        }

        // LeadDiscoveryRequest.Validate applies its own rules to the query and phrases. Only an
        // ArgumentException becomes false; any other exception propagates to the caller.
        try
        {
            new LeadDiscoveryRequest
            {
                Queries = [value.SearchQuery],
                RequiredPhrases = value.FitPhrases,
                MaxResultsPerQuery = 3
            }.Validate();
        }
        catch (ArgumentException)
        {
            return false;
        }

        // This comparison ignores case, unlike the ordinal quote checks. An empty FitPhrases array
        // passes this step.
        return value.FitPhrases.All(p => value.Audience.Contains(p, StringComparison.OrdinalIgnoreCase) ||
            value.SearchQuery.Contains(p, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record BusinessHistoricalSimulatedArtifactReference(
    string ScopeId,
    string OperationId,
    string NativeId,
    string ContentSha256,
    DateTimeOffset RecordedAtUtc,
    string Disposition,
    string ReceiptFileSha256);

public static class BusinessHistoricalSimulatedArtifactPolicy
{
    /// <summary>
    /// The offset must be exactly zero, so an equal instant given with a non-UTC offset still
    /// fails. The cutoff itself is allowed.
    /// </summary>
    public static bool Valid(BusinessHistoricalSimulatedArtifactReference? value, DateTimeOffset cutoff) =>
        value is not null &&
        BusinessStageResultContract.Bounded(value.ScopeId, 200) &&
        BusinessStageResultContract.Bounded(value.OperationId, 320) &&
        BusinessStageResultContract.Bounded(value.NativeId, 320) &&
        !value.NativeId.Any(char.IsWhiteSpace) && !value.NativeId.Contains('<') && !value.NativeId.Contains('>') &&
        ContinualSavedReportCorrectionPolicy.IsSha256(value.ContentSha256) &&
        ContinualSavedReportCorrectionPolicy.IsSha256(value.ReceiptFileSha256) &&
        value.Disposition == "simulated" &&
        value.RecordedAtUtc.Offset == TimeSpan.Zero &&
        value.RecordedAtUtc > DateTimeOffset.UnixEpoch &&
        value.RecordedAtUtc <= cutoff;
}

public sealed record BusinessLocalReplyScope(
    string PartitionKey,
    string AccountId,
    string OwnerMailbox,
    string TargetMailbox,
    IReadOnlyList<string> OutgoingMessageIds,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// When this is null it is left out of the JSON output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BusinessHistoricalSimulatedArtifactReference? HistoricalSimulation { get; init; }
}
