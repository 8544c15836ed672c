/*
 * Validates requests and options for publishing finished videos to Instagram or TikTok. Parse
 * bounds the raw JSON body and rejects repeated property names at any depth before a strict
 * deserialization, then checks identities, the fingerprint and the caption. ValidateTikTok checks
 * chosen post options against a creator account snapshot. ReceiptId turns a provider operation
 * into a receipt key, and the last two helpers check the shape of Instagram ids and versions.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.BusinessDispatch;

public sealed record BusinessTikTokPostOptions(
    string Privacy,
    bool AllowComments = false,
    bool AllowDuet = false,
    bool AllowStitch = false,
    bool OwnBrand = false,
    bool BrandedContent = false,
    bool AiGenerated = true);

public sealed record BusinessTikTokCreator(
    string Username,
    string Nickname,
    string[] PrivacyOptions,
    bool CommentsDisabled,
    bool DuetDisabled,
    bool StitchDisabled,
    int MaximumVideoSeconds);

public sealed record BusinessSocialOperation(
    string Platform,
    string OperationId,
    string? MediaId = null,
    string? Permalink = null,
    string Phase = "Initialized");

public static class BusinessSocialPublishingContract
{
    public const string InstagramAdapter = "instagram-reels-v1";
    public const string TikTokAdapter = "tiktok-direct-v1";
    /// <summary>
    /// Disallow makes deserialization throw when the body carries a property the request record
    /// does not declare.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    public static bool IsNative(string adapter) =>
        adapter is InstagramAdapter or TikTokAdapter;

    public static BusinessSocialPublishRequest Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body) || body.Length > 10000) throw new ArgumentException("Choose a saved finished video and its exact caption.");
        // Repeated names are checked on the parsed document first, since deserialization alone
        // would accept them; malformed JSON throws here.
        using var probe = JsonDocument.Parse(body);
        DistinctProperties(probe.RootElement);
        var request = JsonSerializer.Deserialize<BusinessSocialPublishRequest>(body, Json)
            ?? throw new ArgumentException("A saved social video is required.");
        // The fingerprint must be exactly 64 uppercase hex characters, so lowercase fails and null
        // is treated as empty. The caption may hold tab, newline and carriage return but no other
        // control characters. Creator consent is optional but limited to 6000 characters.
        if (request.CampaignId == Guid.Empty || request.CampaignRevision < 1 || request.CreativeId == Guid.Empty || request.AssetId == Guid.Empty
            || !Regex.IsMatch(request.AssetSha256 ?? "", "^[0-9A-F]{64}$") || string.IsNullOrWhiteSpace(request.Caption) || request.Caption.Length > 2200
            || request.Caption.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r') || request.CreatorConsent?.Length > 6000)
            throw new ArgumentException("Use an exact current saved video, fingerprint and caption of at most 2,200 characters.");
        return request;
    }

    static void DistinctProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var properties = value.EnumerateObject().ToArray();
            // The comparison is ordinal, so "caption" and "Caption" count as distinct, while
            // {"a":1,"a":2} yields 1 distinct name for 2 properties and throws.
            if (properties.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
                throw new ArgumentException("Social post metadata must have distinct exact property names.");
            foreach (var property in properties) DistinctProperties(property.Value);
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray()) DistinctProperties(child);
    }

    public static void ValidateTikTok(BusinessTikTokPostOptions options, BusinessTikTokCreator creator, double durationSeconds, bool audited)
    {
        // Duration must be finite, positive and within the creator limit. For example, 61.5
        // seconds against a limit of 60 fails.
        if (string.IsNullOrWhiteSpace(creator.Username) || string.IsNullOrWhiteSpace(creator.Nickname)
            || creator.PrivacyOptions is not { Length: > 0 } || creator.MaximumVideoSeconds <= 0
            || !double.IsFinite(durationSeconds) || durationSeconds <= 0 || durationSeconds > creator.MaximumVideoSeconds)
            throw new InvalidOperationException("Refresh the creator account and choose a video within its current duration limit.");
        if (string.IsNullOrWhiteSpace(options.Privacy) || !creator.PrivacyOptions.Contains(options.Privacy, StringComparer.Ordinal))
            throw new InvalidOperationException("Manually choose one of this creator's current privacy options.");
        // An unaudited client may post only SELF_ONLY videos from a private creator account.
        if (!audited && (options.Privacy != "SELF_ONLY" || !creator.PrivacyOptions.Contains("FOLLOWER_OF_CREATOR")))
            throw new InvalidOperationException("An unaudited TikTok app can post only SELF_ONLY videos to a private creator account.");
        // Each interaction fails only when it is both requested and disabled on the account, so
        // leaving it false never fails.
        if ((options.AllowComments && creator.CommentsDisabled) || (options.AllowDuet && creator.DuetDisabled)
            || (options.AllowStitch && creator.StitchDisabled))
            throw new InvalidOperationException("The selected interaction is disabled in the current creator account.");
        if (options.BrandedContent && options.Privacy == "SELF_ONLY")
            throw new InvalidOperationException("Branded content cannot use private visibility.");
    }

    public static string ReceiptId(BusinessSocialOperation operation)
    {
        // Platform must match exact case. OperationId is limited to 128 letters, digits or - . _ ~
        // characters. For example, "TikTok" with "abc_1" yields "social:tiktok:abc_1".
        if (operation.Platform is not ("Instagram" or "TikTok")
            || string.IsNullOrWhiteSpace(operation.OperationId) || operation.OperationId.Length > 128
            || operation.OperationId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_' and not '~'))
            throw new InvalidOperationException("The provider operation identity is invalid.");
        return "social:" + operation.Platform.ToLowerInvariant() + ":" + operation.OperationId;
    }

    public static bool ValidInstagramId(string value)
    {
        // Null fails the pattern and returns false. Only 1 to 50 ASCII digits pass.
        return value is { Length: > 0 and <= 50 } && value.All(char.IsAsciiDigit);
    }

    public static bool ValidInstagramVersion(string value)
    {
        // For example, "v19.0" passes, while "v19.1" and "19.0" fail.
        return Regex.IsMatch(value, @"^v[0-9]{1,3}\.0$");
    }
}
