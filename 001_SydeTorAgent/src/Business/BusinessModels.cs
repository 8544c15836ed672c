/*
 * Holds the fixed brief for a business loop, plus records for observed evidence and qualification
 * outcomes. Validate checks the brief in three groups of bounds and then resolves the time zone,
 * throwing at the first failure.
 */
namespace SydeTor.Agent.Business;

public enum BusinessKind { Service, Product, Hybrid }
/// <summary>Immutable boundaries for a business loop.</summary>
public sealed record BusinessBriefDefinition(string Name, BusinessKind Kind, string Offer, string Audience, string[] AllowedClaims, string[] QualificationCriteria, string TimeZoneId = "UTC", int WorkingStartHour = 9, int WorkingEndHour = 17, int EvidenceMaxAgeDays = 30, decimal MaximumProposalValue = 0m, string Currency = "USD", string[]? AllowedTerms = null, DayOfWeek[]? WorkingDays = null, bool RequiresInventoryFulfillment = false)
{
    /// <summary>Validates every boundary.</summary>
    public void Validate()
    {
        // Any breach throws one shared message. For example, start 9 and end 17 pass, end 24 is
        // allowed, and start 17 with end 17 fails. Currency needs three ASCII letters of either
        // case. AllowedClaims may be empty, but QualificationCriteria needs 1 to 20 entries.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 200 || string.IsNullOrWhiteSpace(Offer) || Offer.Length > 4000 ||
            string.IsNullOrWhiteSpace(Audience) || Audience.Length > 2_000 || !Enum.IsDefined(Kind) || AllowedClaims is null || QualificationCriteria is not { Length: > 0 and <= 20 } ||
            AllowedClaims.Length > 50 || AllowedTerms?.Length > 50 ||
            new[] { QualificationCriteria, AllowedClaims, AllowedTerms ?? [] }.SelectMany(x => x).Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1_000) ||
            WorkingStartHour is < 0 or >= 24 || WorkingEndHour is <= 0 or > 24 || WorkingStartHour >= WorkingEndHour ||
            EvidenceMaxAgeDays is < 1 or > 365 || MaximumProposalValue < 0m || Currency is not { Length: 3 } || Currency.Any(x => !char.IsAsciiLetter(x)))
            throw new ArgumentException("Supply a bounded offer, audience, qualification criteria, claims, commercial bounds and working hours.");
        // A null WorkingDays skips this check. The list [Monday, Monday] fails because it has 2
        // entries but only 1 is distinct.
        if (WorkingDays is not null && (WorkingDays.Length is < 1 or > 7 || WorkingDays.Distinct().Count() != WorkingDays.Length || WorkingDays.Any(x => !Enum.IsDefined(x))))
            throw new ArgumentException("Choose one to seven distinct working days.");
        if (RequiresInventoryFulfillment && Kind != BusinessKind.Product) throw new ArgumentException("Inventory fulfillment applies to product offers.");
        // An unknown id makes the lookup throw, and its result is discarded. It runs last, so
        // bound errors are reported first.
        _ = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
    }
}
/// <summary>One observed source, stamped with the time the agent saw it.</summary>
public sealed record BusinessEvidenceFact(string SourceIdentity, string SourceUrl, DateTimeOffset ObservedAtUtc, string[] Facts, bool Conflicting = false, bool CustomerConfirmed = false,
    bool ContactRouteMissing = false, bool QualificationResearchAvailable = true);
/// <summary>
/// Carries a qualification outcome with its reason and the criteria it matched.
/// </summary>
public sealed record BusinessQualification(bool Qualified, string Reason, string[] MatchedCriteria);
