/*
 * Turns one saved campaign creative into a single "Go" action and builds export URLs and download
 * file names for it. For finds the creative in the submission and fingerprints it with
 * MarketingCampaignPolicy. It then chooses an action by channel and format, testing the cases in a
 * fixed order. The resulting reference carries campaign, revision, creative and fingerprint into
 * Url. Url rejects empty ids, revisions below 1 and fingerprints that are not 64 hex characters.
 * FileName derives a dated ASCII slug from the title.
 */
namespace SydeTor.Agent.Marketing;

public sealed record MarketingCreativeReference(Guid CampaignId, int Revision, Guid CreativeId, string CreativeFingerprint);

public enum MarketingCreativeActionKind
{
    EmailReview,
    SocialVideoReview,
    XComposer,
    DownloadWebpage,
    DownloadMedia,
    DownloadText
}

/// <summary>
/// Only email and social video actions set RelativeReviewPath; only the X action sets
/// ExternalComposerUrl and RequiresManualPublication.
/// </summary>
public sealed record MarketingCreativeAction(
    MarketingCreativeReference Reference,
    MarketingCreativeActionKind Kind,
    string Label,
    string Purpose,
    string? RelativeReviewPath = null,
    string? ExternalComposerUrl = null,
    bool RequiresManualPublication = false);

public static class MarketingCreativeActions
{
    // The visible action is fixed; its channel, format and saved artwork decide only whether to
    // open a saved review, the exact-content X composer or an exact read-only export.
    public static MarketingCreativeAction For(
        MarketingCampaignSubmission submission,
        int revision,
        Guid creativeId)
    {
        if (revision < 1 || submission.CampaignId == Guid.Empty || creativeId == Guid.Empty)
            throw new ArgumentException("Choose an exact saved creative revision.");
        // SingleOrDefault also throws if two creatives share the id.
        var creative = submission.Creatives.SingleOrDefault(item => item.Id == creativeId)
            ?? throw new ArgumentException("This creative is not in the saved batch.");
        var fingerprint = MarketingCampaignPolicy.CreativeFingerprint(submission, creativeId);
        var reference = new MarketingCreativeReference(
            submission.CampaignId,
            revision,
            creativeId,
            fingerprint);
        // Branch order decides overlaps: an Email format on a non-Email channel skips this and
        // lands in the text download fallback.
        if (creative.Channel == "Email" && creative.Format == "Email")
            return new(
                reference,
                MarketingCreativeActionKind.EmailReview,
                "Go",
                "Review and send email",
                $"/business/campaign-email/{submission.CampaignId:D}/{creativeId:D}?revision={revision}");
        // Only the channel is tested here, so an X creative of any format opens the composer.
        if (creative.Channel == "X")
        {
            // The caption is validated before use, and EscapeDataString keeps the whole caption
            // inside the single text query value.
            MarketingXDraftPolicy.Validate(creative.Caption);
            return new(
                reference,
                MarketingCreativeActionKind.XComposer,
                "Go",
                "Open in X",
                null,
                "https://x.com/intent/tweet?text=" + Uri.EscapeDataString(creative.Caption),
                true);
        }
        // This path formats the campaign id with N, without hyphens, unlike the D format in the
        // email path.
        if ((creative.Channel is "Instagram" or "TikTok") && creative.Format == "Video")
            return new(
                reference,
                MarketingCreativeActionKind.SocialVideoReview,
                "Go",
                "Review publishing",
                $"/business/social-publish/{submission.CampaignId:N}?revision={revision}&creativeId={creativeId:D}");
        // A Blog gets a webpage download only when an ExternalArtwork asset exists for this
        // creative; otherwise it falls through to a text download.
        if (creative.Format == "Blog" && submission.Assets.Any(x => x.CreativeId == creativeId && x.ArtworkKind == "ExternalArtwork"))
            return new(reference, MarketingCreativeActionKind.DownloadWebpage, "Go", "Download webpage");
        // Email, Blog and Post formats export as copy; every other format exports as media.
        return new(
            reference,
            creative.Format is "Email" or "Blog" or "Post"
                ? MarketingCreativeActionKind.DownloadText
                : MarketingCreativeActionKind.DownloadMedia,
            "Go",
            creative.Format is "Email" or "Blog" or "Post" ? "Download copy" : "Download creative");
    }
}

public static class MarketingCreativeDownloads
{
    public static string Url(
        MarketingCreativeReference reference,
        string format,
        Guid? assetId = null,
        bool inline = false)
    {
        // The format "asset" needs an assetId, and other formats must not have one. An empty
        // assetId fails, and inline is allowed only for assets.
        if (reference.CampaignId == Guid.Empty || reference.CreativeId == Guid.Empty ||
            reference.Revision < 1 || string.IsNullOrEmpty(reference.CreativeFingerprint) ||
            reference.CreativeFingerprint.Length != 64 ||
            !reference.CreativeFingerprint.All(Uri.IsHexDigit) ||
            format is not ("asset" or "text" or "html") || format == "asset" != assetId.HasValue ||
            assetId == Guid.Empty || inline && format != "asset")
            throw new ArgumentException("Choose an exact saved creative export.");
        var path = format == "asset"
            ? $"assets/{assetId:D}"
            : $"export/{format}";
        // For example, format "text" yields …/creatives/{id}/export/text?fingerprint={hex}; inline
        // adds &inline=true.
        return $"/api/business/marketing/{reference.CampaignId:D}/revisions/{reference.Revision}/creatives/{reference.CreativeId:D}/{path}?fingerprint={reference.CreativeFingerprint}{(inline ? "&inline=true" : "")}";
    }

    public static string FileName(MarketingCreativeDefinition creative, string extension, Guid? assetId = null)
    {
        if (extension is not ("png" or "mp4" or "txt" or "html"))
            throw new ArgumentException("Unsupported export type.");
        var slug = new System.Text.StringBuilder();
        // FormD splits accented letters into a base letter plus a combining mark. The marks are
        // skipped, so "Café" gives "cafe". Any other character becomes one hyphen, never leading
        // or doubled, and the slug stops at 64 characters.
        foreach (var character in creative.Title.Normalize(System.Text.NormalizationForm.FormD))
        {
            if (slug.Length >= 64) break;
            if (character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9')
                slug.Append(char.ToLowerInvariant(character));
            else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                is not System.Globalization.UnicodeCategory.NonSpacingMark
                && slug.Length > 0 && slug[^1] != '-')
                slug.Append('-');
        }
        // A trailing hyphen is trimmed; a title with no ASCII letters or digits becomes
        // "creative".
        var title = slug.ToString().Trim('-') is { Length: > 0 } text ? text : "creative";
        // The name is the planned date in yyyy-MM-dd, then the slug, then the first 8 hex
        // characters of the asset id or else the creative id, then the extension.
        return $"{creative.PlannedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}-{title}-{(assetId ?? creative.Id).ToString("N")[..8]}.{extension}";
    }
}
