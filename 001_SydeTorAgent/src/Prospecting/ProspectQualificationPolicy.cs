/*
 * Scores a prospect company against a search spec, counting only fresh evidence that cites a web
 * source. Evaluate validates the spec and then adds one assessment per requested filter. Each is
 * Match, Mismatch or Unknown, and a 0–100 score is given only when a valid assertion confirms the
 * company's current value. Keyword and signal criteria take a proposed AI assessment only if its
 * quote appears in a valid assertion from the same source. The result carries SHA-256 hashes of
 * the spec and of the evidence, including which evidence items passed the freshness checks at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Prospecting;

public static class ProspectQualificationPolicy
{
    public const string PromptVersion = "prospect-qualification.v1";
    /// <summary>
    /// Hex SHA-256 of the spec's JSON, so any change to a serialized spec property gives a
    /// different version.
    /// </summary>
    public static string CriteriaVersion(ProspectSearchSpec spec) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(spec))));
    /// <summary>
    /// A null baseline and no baseline give the same hash; otherwise a "|lookalike:" suffix joins
    /// the baseline to the company JSON before hashing.
    /// </summary>
    public static string EvidenceVersion(ProspectCompany company, string? baselineVersion = null) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(company) + (baselineVersion is null ? "" : "|lookalike:" + baselineVersion))));
    public static string EvaluationEvidenceVersion(ProspectCompany company, DateTimeOffset now, string? similarityInputVersion = null)
    {
        // Records which items pass Valid or ValidTechnology at this moment. The version can change
        // as evidence ages past 90 days or expires, even when the company data itself does not
        // change.
        var shape = JsonSerializer.Serialize(new
        {
            Assertions = company.Assertions.Select(a => Valid(a, now)).ToArray(),
            People = company.People.Select(p => p.Assertions.Select(a => Valid(a, now)).ToArray()).ToArray(),
            Technologies = company.Technologies.Select(t => ValidTechnology(t, now)).ToArray()
        });
        // The validity shape goes in as the baseline, so this hash always includes the lookalike
        // suffix. A null similarity version leaves a trailing colon.
        return EvidenceVersion(company, "qualification-input.v1:" + ProspectSimilarityPolicy.Hash(shape) + ":" + similarityInputVersion);
    }
    public static ProspectQualificationResult Evaluate(
        ProspectSearchSpec spec,
        ProspectCompany company,
        DateTimeOffset now,
        ProspectCriterionAssessment[]? proposed = null,
        string? model = null,
        ProspectSimilarityResult? similarity = null)
    {
        spec.Validate();
        var criteria = new List<ProspectCriterionAssessment>();
        // Records a rule outcome as known only when a valid assertion for the field repeats the
        // company's current value. For example, 250 employees, range 100–500 and an assertion
        // "250" give Match with 100. An assertion "240" gives Unknown, not Mismatch.
        void Exact(string name, bool? matches, string? field = null)
        {
            var assertion = company.Assertions.FirstOrDefault(x =>
                x.Field.Equals(field, StringComparison.OrdinalIgnoreCase) &&
                Valid(x, now) &&
                Matches(x, field));
            criteria.Add(new(name, matches is null || assertion is null ? "Unknown" : matches.Value ? "Match" : "Mismatch", matches is null || assertion is null ? null : matches.Value ? 100 : 0, assertion?.SourceReference, assertion?.Value));
        }
        // Numbers are parsed with the invariant culture and compared exactly. Text is trimmed and
        // compared ignoring case. Any other field name never matches.
        bool Matches(ProspectAssertion assertion, string? field) => field?.ToLowerInvariant() switch
        {
            "employees" => company.Employees is { } employees && int.TryParse(assertion.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed == employees,
            "revenue" => company.Revenue is { } revenue && decimal.TryParse(assertion.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount == revenue,
            "industry" => string.Equals(assertion.Value.Trim(), company.Industry?.Trim(), StringComparison.OrdinalIgnoreCase),
            "location" => string.Equals(assertion.Value.Trim(), company.Location?.Trim(), StringComparison.OrdinalIgnoreCase),
            _ => false
        };
        // Bounds are inclusive, and a missing bound is open. A spec with neither bound adds no
        // criterion.
        if (spec.MinEmployees is not null || spec.MaxEmployees is not null)
            Exact("Employee range", company.Employees is not { } e ? null : (spec.MinEmployees is null || e >= spec.MinEmployees) && (spec.MaxEmployees is null || e <= spec.MaxEmployees), "employees");
        if (spec.MinRevenue is not null || spec.MaxRevenue is not null)
            Exact("Revenue range", company.Revenue is not { } r ? null : (spec.MinRevenue is null || r >= spec.MinRevenue) && (spec.MaxRevenue is null || r <= spec.MaxRevenue), "revenue");
        if (spec.Industries.Length != 0)
            Exact("Industry", company.Industry is null ? null : spec.Industries.Any(x => company.Industry.Equals(x, StringComparison.OrdinalIgnoreCase)), "industry");
        // Here Match means the industry is not on the excluded list. It is backed by the same
        // industry assertion as the inclusion criterion.
        if (spec.ExcludedIndustries.Length != 0)
            Exact("Industry exclusions", company.Industry is null ? null : !spec.ExcludedIndustries.Any(x => company.Industry.Equals(x, StringComparison.OrdinalIgnoreCase)), "industry");
        if (spec.Locations.Length != 0)
            Exact("Location", company.Location is null ? null : spec.Locations.Any(x => company.Location.Contains(x, StringComparison.OrdinalIgnoreCase)), "location");
        foreach (var name in spec.Technologies)
        {
            var technology = company.Technologies.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && ValidTechnology(t, now));
            // A technology can only be Match or Unknown. Not finding it is never treated as a
            // mismatch.
            criteria.Add(new("Technology: " + name, technology is null ? "Unknown" : "Match", technology is null ? null : 100, technology?.SourceReference, technology?.Name));
        }
        foreach (var title in spec.Titles)
        {
            // The title only has to contain the wanted text, but it needs a valid "title"
            // assertion whose value equals the full title exactly.
            var person = company.People.FirstOrDefault(p => p.Title?.Contains(title, StringComparison.OrdinalIgnoreCase) == true && p.Assertions.Any(a => a.Field.Equals("title", StringComparison.OrdinalIgnoreCase) && Valid(a, now) && a.Value.Equals(p.Title, StringComparison.Ordinal)));
            // Repeats the conditions that chose the person, so First finds an assertion whenever
            // person is set.
            var assertion = person?.Assertions.First(a => a.Field.Equals("title", StringComparison.OrdinalIgnoreCase) && Valid(a, now) && a.Value.Equals(person.Title, StringComparison.Ordinal));
            criteria.Add(new("Decision maker: " + title, person is null ? "Unknown" : "Match", person is null ? null : 100, assertion?.SourceReference, assertion?.Value));
        }
        // Keywords and signals are merged, and duplicates that differ only in case are dropped.
        // Proposals are then looked up by exact, case-sensitive criterion text.
        foreach (var text in spec.Keywords.Concat(spec.Signals).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var suggestion = proposed?.FirstOrDefault(x => x.Criterion == text);
            // A proposal counts only if its non-blank quote is an ordinal substring of a valid
            // assertion with the same source reference.
            var valid = suggestion is null ? null : company.Assertions.FirstOrDefault(x => Valid(x, now) && x.SourceReference == suggestion.SourceReference && !string.IsNullOrWhiteSpace(suggestion.Quote) && x.Value.Contains(suggestion.Quote, StringComparison.Ordinal));
            // An accepted proposal is added as given. Anything else becomes Unknown with no
            // source.
            if (valid is not null && suggestion!.Status is "Match" or "Mismatch" &&
                suggestion.Score is >= 0 and <= 100)
                criteria.Add(suggestion);
            else
                criteria.Add(new(text, "Unknown", null));
        }
        if (spec.RequireEmail)
        {
            // Needs a verified status, plus a valid Email assertion whose value equals the
            // person's email exactly.
            var person = company.People.FirstOrDefault(x => ProspectEmailStatus.IsVerified(x.EmailStatus) && x.Email is not null && x.Assertions.Any(a => a.Field.Equals("Email", StringComparison.OrdinalIgnoreCase) && a.Value == x.Email && Valid(a, now)));
            criteria.Add(new("Verified business email", person is null ? "Unknown" : "Match", person is null ? null : 100, person?.Assertions.FirstOrDefault(a => a.Field.Equals("Email", StringComparison.OrdinalIgnoreCase) && a.Value == person.Email && Valid(a, now))?.SourceReference, person?.Email));
        }
        if (spec.ExcludeExistingCustomers)
            criteria.Add(new("Not an existing customer", "Unknown", null));
        if (spec.SimilarToDomain is not null)
            criteria.Add(new("Similarity to " + spec.SimilarToDomain, similarity?.Score is { } similarityScore ? similarityScore >= spec.MinimumScore ? "Match" : "Mismatch" : "Unknown", similarity?.Score, similarity is null ? null : similarity.SourceReferences.FirstOrDefault()));
        var scored = criteria.Where(x => x.Score is not null).ToArray();
        // Unknown criteria are left out of the average. Math.Round uses banker's rounding, so
        // scores 100 and 25 average 62.5, which becomes 62.
        var score = scored.Length == 0 ? (int?)null : (int)Math.Round(scored.Average(x => x.Score!.Value));
        if (spec.SimilarToDomain is not null)
            score = similarity?.Score is { } similarityScore && score is { } value ? Math.Min(similarityScore, value) : null;
        var unknown = criteria.Where(x => x.Score is null).Select(x => x.Criterion).ToArray();
        // Source references from the criteria and from similarity are combined and de-duplicated.
        // The label names AI assessment only when a model is supplied.
        return new ProspectQualificationResult(score, model is null ? "Evidence rules" : "Evidence rules + AI assessment", $"{scored.Length} of {criteria.Count} criteria have supporting observations. Score covers observed criteria; {unknown.Length} remain unknown.", criteria.ToArray(), unknown, criteria.Where(x => x.SourceReference is not null).Select(x => x.SourceReference!).Concat(similarity?.SourceReferences ?? Array.Empty<string>()).Distinct().ToArray(), model, PromptVersion, CriteriaVersion(spec), now, EvaluationEvidenceVersion(company, now, similarity?.InputVersion ?? similarity?.BaselineVersion), similarity);
    }
    /// <summary>
    /// An assertion is valid when its value is non-blank and at most 10,000 characters, and it was
    /// retrieved, and observed if dated, within the last 90 days and not in the future. It must
    /// also not be expired, with an expiry equal to now counting as expired, and must cite an
    /// absolute http or https source.
    /// </summary>
    static bool Valid(ProspectAssertion assertion, DateTimeOffset now) => !string.IsNullOrWhiteSpace(assertion.Value) && assertion.Value.Length <= 10000 && assertion.RetrievedAt <= now && assertion.RetrievedAt >= now.AddDays(-90) && (assertion.ObservedAt is not { } observed || observed <= now && observed >= now.AddDays(-90)) && (assertion.ExpiresAt is not { } expires || expires > now) && Uri.TryCreate(assertion.SourceReference, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http";
    /// <summary>
    /// Uses the same freshness and source checks as Valid, without the length and expiry checks.
    /// </summary>
    static bool ValidTechnology(ProspectTechnology technology, DateTimeOffset now) => !string.IsNullOrWhiteSpace(technology.Name) && technology.RetrievedAt <= now && technology.RetrievedAt >= now.AddDays(-90) && (technology.ObservedAt is not { } observed || observed <= now && observed >= now.AddDays(-90)) && Uri.TryCreate(technology.SourceReference, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http";
}
/// <summary>
/// Case-insensitive, and null is not verified.
/// </summary>
public static class ProspectEmailStatus { public static bool IsVerified(string? value) => value?.ToLowerInvariant() is "valid" or "verified" or "deliverable"; }
