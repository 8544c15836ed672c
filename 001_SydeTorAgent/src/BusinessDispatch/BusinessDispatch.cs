using SydeTor.Agent.Business;

namespace SydeTor.Agent.BusinessDispatch;

public sealed record BusinessDispatchCompletionResult(bool Applied, bool NeedsReview, string Detail);

public static class BusinessAcceptedFollowupPolicy
{
    public const string NextAction = "Check for a reply";

    /// <summary>
    /// Keeps an existing due time that is still ahead of now and inside working hours. Otherwise it
    /// returns the first working-start hour at least one day after now, trying up to 15 local
    /// dates.
    /// </summary>
    public static DateTimeOffset Due(BusinessBriefDefinition brief, DateTimeOffset now, DateTimeOffset? existing)
    {
        brief.Validate();
        if (existing is { } previous
            && previous > now
            && BusinessLifecycleRules.WithinWorkingHours(brief, previous))
            return previous;
        var zone = TimeZoneInfo.FindSystemTimeZoneById(brief.TimeZoneId);
        var minimum = now.AddDays(1);
        // Counting starts from the local date of now plus one day in the brief's zone.
        var date = TimeZoneInfo.ConvertTime(minimum, zone).Date;
        for (var day = 0; day < 15; day++)
        {
            var local = DateTime.SpecifyKind(
                date.AddDays(day).AddHours(brief.WorkingStartHour),
                DateTimeKind.Unspecified);
            // A start hour that falls in a clock-forward gap does not exist locally, so that day
            // is skipped.
            if (zone.IsInvalidTime(local)) continue;
            // In a repeated hour the smaller offset gives the later UTC instant.
            var offset = zone.IsAmbiguousTime(local)
                ? zone.GetAmbiguousTimeOffsets(local).Min()
                : zone.GetUtcOffset(local);
            var candidate = new DateTimeOffset(local, offset).ToUniversalTime();
            // If now is 15:00 and the start hour is 9, the next day's 09:00 is before the minimum
            // of 15:00, so it is rejected and the following day's 09:00 is tried.
            if (candidate >= minimum && BusinessLifecycleRules.WithinWorkingHours(brief, candidate))
                return candidate;
        }
        throw new InvalidOperationException(
            "Review the current working days before scheduling the reply check.");
    }
}

public sealed record BusinessDispatchRequest(
    Guid PolicyId,
    string ObjectiveId,
    string Slot,
    string CampaignId,
    string Target,
    string Subject,
    string Body,
    decimal CostReservation = 0m,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<BusinessMessageMedia>? Media = null);

public sealed record BusinessDispatchResult(
    bool Ok,
    Guid? ActionId,
    string State,
    string Detail,
    bool Replay = false);

public sealed record BusinessProviderReceipt(
    bool Accepted,
    bool Confirmed,
    string ReceiptId,
    string Detail,
    BusinessReceiptDisposition Disposition = BusinessReceiptDisposition.Provider);

public sealed record BusinessDispatchAllowances(
    int EmployeeDaily,
    int AccountDaily,
    int CampaignDaily,
    int ContactDaily,
    decimal DailyBudget);
