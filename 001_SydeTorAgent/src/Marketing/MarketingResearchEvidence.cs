/*
 * Reads CRM's saved prospect-candidate evidence and accepts it only when it matches a research
 * receipt exactly. The JSON may be the bare response or an operation envelope whose completed
 * "result" string carries it, so the envelope is unwrapped first. The inner text is then
 * deserialized into the private records below and checked as a whole: the count, no null parts and
 * distinct prospect ids. Each row is then checked against its receipt match. Any mismatch throws.
 * Otherwise the result is one evidence entry per row, in CRM's row order.
 */
using System.Text.Json;
using SydeTor.Agent.Prospecting;

namespace SydeTor.Agent.Marketing;

/// <summary>Decodes the exact CRM-owned evidence reachable from trusted research receipts.</summary>
public static class MarketingResearchEvidence
{
    public const string Tool = "prospecting.results";

    // TenantId/CampaignId repeat the scene's workspace and research scope. ProspectId is internal alignment.
    private sealed record Candidate(int TenantId, Guid CampaignId, Guid ProspectId);
    // Id repeats the saved company association; Domain repeats CRM's normalized business domain.
    private sealed record Prospect(Guid Id, string Domain);
    // Company carries the CRM-owned canonical domain and a stored evidence URL for the supported reference.
    private sealed record Row(Candidate Candidate, Prospect Prospect, ProspectCompany Company);
    private sealed record Response(bool Ok, Row[]? Value);

    public static MarketingResearchCandidateEvidence[] Read(
        string json,
        MarketingResearchReceipt expected)
    {
        // The receipt is checked against its own request before anything from CRM is trusted
        // against it.
        MarketingResearchPolicy.ValidateReceipt(expected.Request, expected);
        // The limit counts UTF-16 characters, not bytes, and is applied before parsing.
        if (json.Length > 512_000) throw new InvalidOperationException(
            "The saved research evidence exceeds the bounded response.");
        using (JsonDocument envelope = JsonDocument.Parse(json))
        {
            JsonElement envelopeRoot = envelope.RootElement;
            // The presence of "operationId" alone selects the envelope path; without it the text
            // is deserialized as the bare response.
            if (envelopeRoot.TryGetProperty("operationId", out _))
            {
                if (!envelopeRoot.TryGetProperty("tool", out var toolValue)
                    || toolValue.GetString() != Tool
                    || !envelopeRoot.TryGetProperty("state", out var stateValue)
                    || stateValue.GetString() != "Completed"
                    || !envelopeRoot.TryGetProperty("wasDispatched", out var dispatchValue)
                    || dispatchValue.ValueKind != JsonValueKind.True
                    || !envelopeRoot.TryGetProperty("isError", out var errorValue)
                    || errorValue.ValueKind != JsonValueKind.False
                    || !envelopeRoot.TryGetProperty("result", out var resultValue)
                    || resultValue.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidOperationException(
                        "CRM has not completed this read-only candidate evidence request.");
                }

                // The unwrapped result string replaces the input. The JsonDocument is disposed
                // afterwards, which is fine because GetString returns a separate string.
                json = resultValue.GetString()!;
            }
        }

        Response? response = JsonSerializer.Deserialize<Response>(
            json,
            MarketingCoordinationPolicy.Json);
        // A response with Ok false or a null Value yields null rows and falls into the throw
        // below.
        Row[]? rows = response?.Ok == true ? response.Value : null;
        // Equal counts plus distinct prospect ids mean that, once every row finds its match below,
        // every expected match is covered once. For example, 3 expected matches and 3 rows with
        // distinct ids leave none uncovered.
        if (rows is null || rows.Length != expected.Matches.Length
            || rows.Any(r => r is null || r.Candidate is null || r.Prospect is null
                || r.Company is null)
            || rows.Select(r => r.Candidate.ProspectId).Distinct().Count() != rows.Length)
            throw new InvalidOperationException(
                "CRM did not return the complete saved candidate evidence for this research.");

        foreach (Row row in rows)
        {
            // SingleOrDefault throws InvalidOperationException if the receipt lists the same
            // prospect id twice.
            MarketingResearchMatch? expectedMatch = expected.Matches.SingleOrDefault(match =>
                match.ProspectId == row.Candidate.ProspectId);
            // A mismatch here raises UnauthorizedAccessException rather than
            // InvalidOperationException, which separates foreign evidence from incomplete
            // evidence.
            if (expectedMatch is null
                || row.Candidate.TenantId != expected.Request.Binding.TenantId
                || row.Candidate.CampaignId != expected.Request.ResearchId
                || row.Prospect.Id != expectedMatch.ProspectId
                || row.Prospect.Domain != expectedMatch.Domain
                || row.Company.Domain != expectedMatch.Domain
                || row.Company.Website != expectedMatch.SourceUrl)
                throw new UnauthorizedAccessException(
                    "The candidate evidence does not belong to this goal's saved research.");
        }

        // The returned company is the evidence copy CRM read for this saved prospect.
        return rows.Select(r => new MarketingResearchCandidateEvidence(
            r.Candidate.ProspectId,
            r.Company.Domain,
            r.Company.Website,
            r.Company)).ToArray();
    }
}
