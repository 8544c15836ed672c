using System.Security.Cryptography;
using SydeTor.Agent.Business;

namespace SydeTor.Agent.BusinessDispatch;

public sealed record BusinessDispatchCompletionIdentity(int TenantId, Guid ActionId, string Fingerprint);
public sealed record BusinessDispatchCompletionResult(bool Applied, bool NeedsReview, string Detail);

public static class BusinessAcceptedFollowupPolicy
{
    public const string NextAction = "Check for a reply";
    public static DateTimeOffset Due(
        BusinessBriefDefinition brief,
        DateTimeOffset now,
        DateTimeOffset? existing)
    {
        brief.Validate();
        if (existing is { } current && current > now && BusinessLifecycleRules.WithinWorkingHours(brief, current))
            return current;
        var zone = TimeZoneInfo.FindSystemTimeZoneById(brief.TimeZoneId);
        var tomorrow = TimeZoneInfo.ConvertTime(now.AddDays(1), zone).Date;
        for (var dayOffset = 0; dayOffset < 15; dayOffset++)
        {
            // Keep the wall-clock value unspecified so the zone's explicit offset applies.
            var wall = DateTime.SpecifyKind(
                tomorrow.AddDays(dayOffset).AddHours(brief.WorkingStartHour),
                DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(wall)) continue;
            var offset = zone.IsAmbiguousTime(wall)
                ? zone.GetAmbiguousTimeOffsets(wall).Min()
                : zone.GetUtcOffset(wall);
            var candidate = new DateTimeOffset(wall, offset).ToUniversalTime();
            if (candidate >= now.AddDays(1) && BusinessLifecycleRules.WithinWorkingHours(brief, candidate)) return candidate;
        }
        throw new InvalidOperationException("Review the current working days before scheduling the reply check.");
    }
}
