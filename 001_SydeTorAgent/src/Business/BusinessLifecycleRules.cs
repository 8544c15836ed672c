namespace SydeTor.Agent.Business;

/// <summary>
/// Pure deterministic business policy. The agent may generate language, but it cannot
/// change these discriminants or infer confidence beyond the owner-supplied brief.
/// </summary>
public static class BusinessLifecycleRules
{
    /// <summary>
    /// A confirmation must belong to the newest retained fact from its source. Reject
    /// ties from different reports so clock skew or an injected timestamp cannot hide a
    /// changed report behind an otherwise consistent permanent history row.
    /// </summary>
    public static bool ConfirmsCurrent(
        BusinessBriefDefinition brief, BusinessEvidenceFact selected,
        IReadOnlyList<BusinessEvidenceFact> history, string fact, DateTimeOffset now)
    {
        // The selected fact must itself be confirmed, non-conflicting, inside the evidence window
        // and carry the requested fact before history is examined.
        if (!selected.CustomerConfirmed || selected.Conflicting || selected.ObservedAtUtc > now ||
            selected.ObservedAtUtc < now.AddDays(-brief.EvidenceMaxAgeDays) ||
            !selected.Facts.Contains(fact, StringComparer.Ordinal))
            return false;
        // Source identity is compared with default string equality here, which is ordinal and
        // case-sensitive.
        var source = history.Where(e => e.SourceIdentity == selected.SourceIdentity).ToArray();
        // Rejects a selection that a newer fact from the same source has superseded; an empty
        // source set also fails.
        if (source.Length == 0 || source.Max(e => e.ObservedAtUtc) != selected.ObservedAtUtc)
            return false;
        // Every row sharing the newest timestamp must agree on URL, confirmation and the fact set
        // regardless of order, so a differing tie cannot pass.
        return source.Where(e => e.ObservedAtUtc == selected.ObservedAtUtc)
            .All(e => e.CustomerConfirmed && !e.Conflicting && e.SourceUrl == selected.SourceUrl &&
                e.Facts.Order(StringComparer.Ordinal).SequenceEqual(selected.Facts.Order(StringComparer.Ordinal), StringComparer.Ordinal));
    }

    public static BusinessQualification Qualify(BusinessBriefDefinition brief,
        IReadOnlyList<BusinessEvidenceFact> evidence, DateTimeOffset now, bool identityAmbiguous)
    {
        // Validation runs before any early return, so an invalid brief throws even when identity
        // is ambiguous.
        brief.Validate();
        if (identityAmbiguous) return new(false, "Resolve the contact identity before qualification.", []);

        // Future-dated facts are excluded, as are facts older than EvidenceMaxAgeDays; both bounds
        // are inclusive.
        var inWindow = evidence
            .Where(e => e.ObservedAtUtc <= now && e.ObservedAtUtc >= now.AddDays(-brief.EvidenceMaxAgeDays))
            .ToArray();
        // Retained history is append-only. Qualification considers the newest fact from
        // each source, so corrections and confirmations supersede older observations.
        var current = inWindow
            .GroupBy(e => e.SourceIdentity, StringComparer.Ordinal)
            .SelectMany(g => g.Where(e => e.ObservedAtUtc == g.Max(x => x.ObservedAtUtc)))
            .ToArray();
        // A single conflicting current fact blocks qualification, even when the criteria would
        // otherwise be met.
        if (current.Any(e => e.Conflicting)) return new(false, "Conflicting evidence requires an owned decision.", []);
        // Fact sets are compared as sorted JSON, so two ties with the same facts in a different
        // order count as one observation.
        if (current.GroupBy(e => e.SourceIdentity, StringComparer.Ordinal)
            .Any(group => group.Select(e => System.Text.Json.JsonSerializer.Serialize(
                e.Facts.Order(StringComparer.Ordinal))).Distinct(StringComparer.Ordinal).Count() > 1))
            return new(false, "Different observations share the latest source timestamp. Refresh or resolve that uncertainty before qualification.", []);
        // Public references never satisfy a criterion, and criterion text matches a fact
        // case-insensitively.
        var matched = brief.QualificationCriteria.Where(c => current.Any(e =>
            !BusinessPublicReferencePolicy.IsReference(e) &&
            e.Facts.Any(f => string.Equals(c, f, StringComparison.OrdinalIgnoreCase)))).ToArray();
        // Qualifies only when every criterion matched; with no criteria configured, 0 == 0
        // qualifies.
        return new(matched.Length == brief.QualificationCriteria.Length,
            matched.Length == brief.QualificationCriteria.Length ? "Every configured criterion has current attributed evidence." : "Missing or stale evidence; no qualified opportunity is inferred.", matched);
    }

    /// <summary>
    /// Declined, Suppressed and Retained need no next step; every other state, Lost included, does.
    /// </summary>
    public static bool NeedsNextAction(BusinessDisposition state)
        => state is not (BusinessDisposition.Declined or BusinessDisposition.Suppressed or BusinessDisposition.Retained);

    /// <summary>
    /// States missing from both lists, such as New, Assessing or Proposed, remain Open.
    /// </summary>
    public static BusinessDealOutcome DealOutcome(BusinessDisposition state)
        => state is BusinessDisposition.Declined or BusinessDisposition.Lost ? BusinessDealOutcome.Lost
            : state is BusinessDisposition.ConfirmedSale or BusinessDisposition.Delivering
                or BusinessDisposition.CustomerValueConfirmed or BusinessDisposition.Retained
                or BusinessDisposition.SupportOpen ? BusinessDealOutcome.Won : BusinessDealOutcome.Open;

    /// <summary>
    /// A Not now hold is not a permanent terminal state. The owner may deliberately
    /// return it to the assessment queue after the brief changes or a follow-up becomes
    /// appropriate. This is a same-state review action, not an automatic eligibility decision.
    /// </summary>
    public static bool IsAssessmentReview(BusinessDisposition from, BusinessDisposition to)
        => from is BusinessDisposition.Assessing or BusinessDisposition.NotNow
            && to == BusinessDisposition.Assessing;

    /// <summary>
    /// This table is the only path between states; Suppressed is reachable from any state, itself
    /// included.
    /// </summary>
    public static bool CanTransition(BusinessDisposition from, BusinessDisposition to)
    {
        if (to == BusinessDisposition.Suppressed) return true;
        return (from, to) switch
        {
            (BusinessDisposition.New, BusinessDisposition.Assessing) => true,
            (BusinessDisposition.Assessing, BusinessDisposition.Assessing) => true,
            (BusinessDisposition.Assessing, BusinessDisposition.Qualified) => true,
            (BusinessDisposition.Assessing, BusinessDisposition.NotNow) => true,
            (BusinessDisposition.Assessing, BusinessDisposition.Declined) => true,
            (BusinessDisposition.NotNow, BusinessDisposition.Assessing) => true,
            (BusinessDisposition.NotNow, BusinessDisposition.Qualified) => true,
            (BusinessDisposition.NotNow, BusinessDisposition.NotNow) => true,
            (BusinessDisposition.NotNow, BusinessDisposition.Declined) => true,
            (BusinessDisposition.Qualified, BusinessDisposition.Proposed) => true,
            (BusinessDisposition.Proposed, BusinessDisposition.Declined) => true,
            (BusinessDisposition.Proposed, BusinessDisposition.Proposed) => true,
            (BusinessDisposition.Proposed, BusinessDisposition.ConfirmedSale) => true,
            (BusinessDisposition.ConfirmedSale, BusinessDisposition.Delivering) => true,
            (BusinessDisposition.Delivering, BusinessDisposition.CustomerValueConfirmed) => true,
            (BusinessDisposition.Delivering, BusinessDisposition.Retained) => true,
            (BusinessDisposition.CustomerValueConfirmed, BusinessDisposition.Retained) => true,
            (BusinessDisposition.CustomerValueConfirmed, BusinessDisposition.SupportOpen) => true,
            (BusinessDisposition.Retained, BusinessDisposition.SupportOpen) => true,
            (BusinessDisposition.SupportOpen, BusinessDisposition.Delivering) => true,
            (BusinessDisposition.SupportOpen, BusinessDisposition.CustomerValueConfirmed) => true,
            _ => false,
        };
    }

    /// <summary>
    /// The owner brief supplies the business timezone and working days. These bounds are
    /// blocking UTC outcomes, so provider scheduling never decides whether an outreach is allowed.
    /// </summary>
    public static bool WithinWorkingHours(BusinessBriefDefinition brief, DateTimeOffset utc)
    {
        // Throws if TimeZoneId is not a known system zone, and the check uses local wall-clock
        // time there.
        var local = TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(brief.TimeZoneId));
        // A null WorkingDays means Monday to Friday, but an empty set means no working days.
        bool workingDay = brief.WorkingDays is null ?
            local.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday) :
            brief.WorkingDays.Contains(local.DayOfWeek);
        // The start hour is inclusive and the end hour exclusive, so 9 and 17 allow 09:00 through
        // 16:59.
        return workingDay &&
            local.Hour >= brief.WorkingStartHour && local.Hour < brief.WorkingEndHour;
    }
}
