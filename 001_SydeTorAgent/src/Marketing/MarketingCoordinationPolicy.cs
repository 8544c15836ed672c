/*
 * Validates marketing calendar requests and drafts against a saved goal binding and the current
 * CRM context, and stores references as prefixed JSON. It also hashes values and builds outcome
 * recommendations. Hash and Encode share the Json options, so hashes and stored payloads use the
 * same web-style JSON shape. RequireScope throws unless the binding and context agree on tenant
 * and actor, and by default on source hash and brief revision. Encode and Decode are paired
 * through a versioned prefix; Decode returns default for any other prefix.
 */
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Marketing;

public static class MarketingCoordinationPolicy
{
    public const string ContextTool = "crm.marketing_context";
    public const string CalendarTool = "crm.marketing_calendar_propose";
    public const string OutcomesTool = "crm.marketing_outcomes";
    public const string BindingPrefix = "marketing-binding:v1:";
    public const string ItemPrefix = "marketing-draft:v1:";
    public const string ReceiptPrefix = "marketing-receipt:v1:";
    public const string PromptVersion = "marketing-calendar.v1";
    public static readonly string[] Channels = ["Email", "Social", "Blog", "Ad draft"];
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// SHA-256 of the serialized JSON as 64 uppercase hex characters, which is the length
    /// ValidateRequest demands of ExpectedContextHash.
    /// </summary>
    public static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json))));
    public static void RequireScope(MarketingGoalBinding binding, MarketingCrmContext context, bool currentSource = true)
    {
        // A missing tenant, a different tenant or actor, a blank connection name, or a brief
        // revision below 1 all mean the workspace itself is wrong, so the user must reconnect.
        if (binding.TenantId <= 0 || binding.TenantId != context.TenantId || binding.ActorId != context.ActorId || string.IsNullOrWhiteSpace(binding.ConnectionName) || context.BriefRevision < 1)
            throw new InvalidOperationException("The connected CRM workspace or person changed. Choose the intended connection again.");
        // Passing currentSource false skips the hash and revision comparison but still enforces
        // workspace and actor identity.
        if (currentSource && (binding.ContextHash != context.ContextHash || binding.BriefRevision != context.BriefRevision))
            throw new InvalidOperationException("The CRM offer or source context changed. Review the latest context before planning or reviewing drafts.");
        // Ordinal lookup, so the campaign name must match exactly, including case; a null campaign
        // skips this check.
        if (binding.Campaign is not null && !context.Campaigns.Contains(binding.Campaign, StringComparer.Ordinal)) throw new InvalidOperationException("The linked CRM campaign is no longer available.");
    }
    public static void ValidateRequest(MarketingCalendarRequest request, DateOnly today)
    {
        // StartsOn may run from yesterday to 366 days ahead; there must be 1 to 4 distinct
        // channels, each matching Channels exactly. A null Campaign passes because a null length
        // never compares greater than 200.
        if (request.ExpectedContextHash?.Length != 64 || string.IsNullOrWhiteSpace(request.Objective) || request.Objective.Length > 4000 || request.StartsOn < today.AddDays(-1) || request.StartsOn > today.AddDays(366) || request.Channels is null || request.Channels.Length is 0 or > 4 || request.Channels.Distinct().Count() != request.Channels.Length || request.Channels.Any(x => !Channels.Contains(x, StringComparer.Ordinal)) || request.Campaign?.Length > 200) throw new ArgumentException("Choose a bounded objective, current source context, start date and supported channels.");
    }
    public static void ValidateItem(MarketingCalendarItem item, MarketingGoalBinding binding, IReadOnlyCollection<string> sourceIds)
    {
        // Dates fall in [StartsOn, StartsOn+29]: with StartsOn on day 0, day 29 passes and day 30
        // fails. A null SourceIds fails the pattern before Any runs. Each draft needs 1 to 12
        // distinct ids, all present in sourceIds.
        if (item.Id == Guid.Empty || item.ContextHash != binding.ContextHash || item.PlannedDate < binding.StartsOn || item.PlannedDate >= binding.StartsOn.AddDays(30) || !Channels.Contains(item.Channel, StringComparer.Ordinal) || string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 200 || string.IsNullOrWhiteSpace(item.Body) || item.Body.Length > 3500 || item.SourceIds?.Length is null or 0 or > 12 || item.SourceIds.Any(x => !sourceIds.Contains(x)) || item.SourceIds.Distinct().Count() != item.SourceIds.Length) throw new ArgumentException("Each draft needs a date in this 30-day plan, a supported channel and current CRM source references.");
    }
    public static string Encode<T>(string prefix, T value)
    {
        var encoded = prefix + JsonSerializer.Serialize(value, Json);
        // The 8,000-character limit covers the prefix plus the JSON.
        return encoded.Length <= 8_000 ? encoded : throw new ArgumentException("This marketing resource exceeds the goal's bounded resource size.");
    }
    public static T? Decode<T>(string prefix, string value)
    {
        // A value without this prefix yields default instead of an error; only malformed JSON
        // after a matching prefix throws.
        try { return value.StartsWith(prefix, StringComparison.Ordinal) ? JsonSerializer.Deserialize<T>(value[prefix.Length..], Json) : default; }
        catch (JsonException) { throw new InvalidOperationException("A saved marketing reference could not be read. Preserve it and inspect the goal's resources."); }
    }
    public static string[] Recommendations(int cases, int qualified, int sales, int value, int support)
    {
        var result = new List<string>();
        // With no cases, this single message is returned alone, without the attribution
        // disclaimer.
        if (cases == 0) return ["No CRM cases are linked to this reporting scope yet. Link an actual campaign before judging its results."];
        if (qualified == 0) result.Add("Review the linked cases against your qualification criteria before expanding the campaign.");
        if (qualified > 0 && sales == 0) result.Add("Review the next owned step for qualified cases; there is no accepted sale in this scope yet.");
        if (sales > value) result.Add("Check delivery and first-value evidence for accepted sales before increasing acquisition work.");
        if (support > 0) result.Add("Resolve the open customer support cases alongside campaign work.");
        // Appended last whenever cases is nonzero. For example, 5 cases, 2 qualified, 0 sales and
        // 1 support case give three messages: next step, support, then this one.
        result.Add("These are CRM outcome counts, not a causal attribution or advertising return measurement. Compare matching scopes and dates before changing spend.");
        return [.. result];
    }
}
