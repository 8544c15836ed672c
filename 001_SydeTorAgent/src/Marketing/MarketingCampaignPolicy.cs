/*
 * Validates a marketing campaign submission before it is written and computes SHA-256 hex
 * fingerprints of the whole submission and of one creative's material. Validate checks the CRM
 * binding and endpoint, campaign identity and counts, and the compute receipt. It then checks each
 * creative and its decoded assets, adding their sizes against the package cap, and finally calls
 * the visual and finished-artwork manifest validators. CreativeFingerprint picks one of three JSON
 * projections, in the order artwork sources, visual sources, ordinary. Both hashes serialize with
 * MarketingCoordinationPolicy.Json, so they depend on those serializer options as well as on the
 * data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// The campaign queue write and its exact material fingerprint.
/// </summary>
public static class MarketingCampaignPolicy
{
    /// <summary>
    /// Matched with ordinal comparison in ValidateCreative, so "email" or "instagram" are rejected.
    /// </summary>
    public static readonly string[] Channels = ["Instagram", "TikTok", "Email", "Blog", "X"];
    public static readonly string[] Formats =
    [
        "Image", "Carousel", "Video", "Email", "Blog", "Post", "FinishedImage"
    ];

    public const string SubmitTool = "crm.marketing_drafts_submit";
    public const string SubmitHistoryTool = "crm.marketing_drafts_submit_v2";
    public const string SubmitVisualTool = "crm.marketing_drafts_submit_v3";
    public const string VisualCapability = "visual-sources.v1";
    public const string XDraftCapability = "x-drafts.v1";
    public const string ReadTool = "crm.marketing_drafts_read";
    public const string HistoryTool = "crm.marketing_drafts_history";
    public const int MaximumCampaignRevisions = 32;
    public const long MaximumCampaignStoredBytes = 134217728L;
    /// <summary>
    /// 8 MiB, the cap on one asset's decoded bytes.
    /// </summary>
    public const int MaximumAssetBytes = 8388608;
    /// <summary>
    /// 20 MiB, checked against the running total of decoded asset bytes across the whole
    /// submission, after each asset is added.
    /// </summary>
    public const int MaximumPackageBytes = 20971520;

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, so keys have a fixed length of 42
    /// characters.
    /// </summary>
    public static string CampaignKey(Guid campaignId)
    {
        if (campaignId == Guid.Empty) throw new ArgumentException("Choose a campaign identity.");
        return "marketing:" + campaignId.ToString("N");
    }

    /// <summary>
    /// Hashes the UTF-8 JSON of the entire submission, Base64 media included; Convert.ToHexString
    /// yields 64 uppercase hex characters.
    /// </summary>
    public static string PayloadHash(MarketingCampaignSubmission submission) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(submission, MarketingCoordinationPolicy.Json))));

    /// <summary>
    /// Reflects the materials for its requested visual capability set exactly.
    /// Ordinary creatives keep their pre-v3 fingerprint; visual creatives carry
    /// their asset bindings and media without changing that inventory.
    /// </summary>
    public static string CreativeFingerprint(MarketingCampaignSubmission submission, Guid creativeId)
    {
        // Single throws when the id is absent or appears more than once; Validate rejects
        // duplicate creative ids, so only an unknown id fails here after validation.
        var creative = submission.Creatives.Single(item => item.Id == creativeId);

        // Artwork sources are checked first, so a creative with both artwork and visual sources is
        // fingerprinted by its artwork projection alone.
        if (submission.ArtworkSources is { Length: > 0 } artworkSources)
        {
            // Sorting by AssetId keeps the hash independent of the order sources were submitted
            // in; the assets below keep submission order, so their order still changes the hash.
            var exactSources = artworkSources.Where(source => source.CreativeId == creativeId).OrderBy(source => source.AssetId).ToArray();
            if (exactSources.Length > 0)
            {
                // Only this projection includes ArtworkKind in each asset.
                var exactProjection = new
                {
                    creative,
                    assets = submission.Assets.Where(item => item.CreativeId == creativeId).Select(item =>
                        new { item.Id, item.MimeType, item.Width, item.Height, item.DurationSeconds, item.Sha256, item.ArtworkKind }).ToArray(),
                    artworkSources = exactSources
                };
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(exactProjection, MarketingCoordinationPolicy.Json))));
            }
        }

        if (submission.VisualSources is { Length: > 0 } visualSources)
        {
            // Visual sources belong to a creative through its scenes' VisualAssetId, not through a
            // creative id, and are sorted by Id for a stable hash.
            var ownedVisuals = visualSources.Where(source => creative.Scenes.Any(scene => scene.VisualAssetId == source.Id)).OrderBy(source => source.Id).ToArray();
            if (ownedVisuals.Length > 0)
            {
                var visualProjection = new
                {
                    creative,
                    assets = submission.Assets.Where(item => item.CreativeId == creativeId).Select(item =>
                        new { item.Id, item.MimeType, item.Width, item.Height, item.DurationSeconds, item.Sha256 }).ToArray(),
                    visualSources = ownedVisuals
                };
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(visualProjection, MarketingCoordinationPolicy.Json))));
            }
        }

        // Base64 is left out of the projection; Sha256, which ValidateAsset checks against the
        // decoded bytes, stands for the media content.
        var assets = submission.Assets
            .Where(item => item.CreativeId == creativeId)
            .Select(item => new
            {
                item.Id,
                item.MimeType,
                item.Width,
                item.Height,
                item.DurationSeconds,
                item.Sha256
            }).ToArray();
        var ordinaryProjection = new { creative, assets };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(ordinaryProjection, MarketingCoordinationPolicy.Json))));
    }

    public static void Validate(MarketingCampaignSubmission submission, MarketingCrmContext context)
    {
        // Runs before the null checks; the null-conditional lets a null submission fall through to
        // ThrowIfNull. A null WriteMode also fails here, since it is not AppendBatch.
        if (submission?.Revises is { } revision)
        {
            MarketingCreativeRevisionPolicy.ValidateLink(revision, submission.ExpectedRevision, submission.RunId);
            if (submission.WriteMode != MarketingCampaignWriteMode.AppendBatch)
                throw new ArgumentException("A creative revision preserves the other active pieces in its campaign.");
        }

        ArgumentNullException.ThrowIfNull(submission);
        ArgumentNullException.ThrowIfNull(submission.Binding);
        // A null WriteMode passes; a value cast from an undefined integer is rejected.
        if (submission.WriteMode is { } writeMode && !Enum.IsDefined(writeMode))
            throw new ArgumentException("Choose append or replace for this campaign write.");
        MarketingCoordinationPolicy.RequireScope(submission.Binding, context, currentSource: true);
        if (submission.Binding.ConnectionName.Length > 200
            || submission.Binding.ConnectionEndpoint?.Length is not > 0 or > 2048
            || !Uri.TryCreate(submission.Binding.ConnectionEndpoint, UriKind.Absolute, out var endpoint)
            || endpoint.UserInfo.Length is not 0 || endpoint.Query.Length is not 0 || endpoint.Fragment.Length is not 0
            || endpoint.Scheme is not ("https" or "http")
            || (endpoint.Scheme == "http" && !endpoint.IsLoopback))
            throw new ArgumentException("Use the saved CRM HTTPS connection without embedded credentials or query parameters.");

        // Requires 1–12 creatives and at most 60 assets, none null, with unique ids in each list,
        // and a non-negative expected revision.
        if (submission.CampaignId == Guid.Empty || submission.GoalId == Guid.Empty || submission.RunId == Guid.Empty
            || submission.ExpectedRevision < 0
            || !Text(submission.Name, 1, 160)
            || submission.Creatives is not { Length: > 0 and <= 12 }
            || submission.Assets is null
            || submission.Creatives.Any(x => x is null)
            || submission.Assets.Any(x => x is null)
            || submission.Creatives.Select(x => x.Id).Distinct().Count() != submission.Creatives.Length
            || submission.Assets.Length > 60
            || submission.Assets.Select(x => x.Id).Distinct().Count() != submission.Assets.Length)
            throw new ArgumentException("Choose a campaign and up to 12 separate finished pieces.");
        // A revision may only name creatives that are still in this batch.
        if (submission.Revises is { } revisedCreatives && revisedCreatives.CreativeIds.Any(id =>
                !submission.Creatives.Any(creative => creative.Id == id)))
            throw new ArgumentException("Every selected revision piece must remain in the saved campaign batch.");

        // RouteKind must be "subscription-cli" unless IsOwnerEdit accepts the submission.
        if (submission.Compute is not { } compute
            || !Text(compute.Provider, 1, 120)
            || !Text(compute.Model, 1, 200)
            || !Text(compute.ExecutionId, 1, 200)
            || (compute.RouteKind != "subscription-cli" && !MarketingCreativeRevisionPolicy.IsOwnerEdit(submission))
            || compute.CompletedAt == default)
            throw new ArgumentException("Keep the actual subscription execution receipt with the campaign.");

        long storedBytes = 0;
        foreach (var creative in submission.Creatives)
        {
            // The creative's SourceIds must all appear among the context's current source ids.
            ValidateCreative(creative, submission.Binding, context.Sources.Select(x => x.Id).ToArray());
            var assets = submission.Assets
                .Where(x => x.CreativeId == creative.Id)
                .ToArray();
            // Expected asset count per format: one per scene for Image and Carousel (so a 4-scene
            // Carousel needs 4), one for Video and FinishedImage, one for Email or Blog only when
            // an artwork source targets the creative, otherwise none.
            var expectedAssets = creative.Format switch
            {
                "Image" or "Carousel" => creative.Scenes.Length,
                "Video" or "FinishedImage" => 1,
                "Email" or "Blog" when submission.ArtworkSources?.Any(source => source?.CreativeId == creative.Id) == true => 1,
                _ => 0
            };
            if (assets.Length != expectedAssets)
                throw new ArgumentException("Each visual needs its finished image or video files before saving.");
            foreach (var asset in assets)
            {
                // ValidateAsset returns the decoded length, so the cap is measured on real bytes,
                // not Base64 text.
                storedBytes += ValidateAsset(asset, creative);
                if (storedBytes > MaximumPackageBytes)
                    throw new ArgumentException("This campaign's media is too large. Save a smaller batch.");
            }
        }
        // Catches assets pointing at no creative, which the per-creative loop above never visits.
        if (submission.Assets.Any(x => !submission.Creatives.Any(c => c.Id == x.CreativeId)))
            throw new ArgumentException("Every media file must belong to a saved creative.");
        // The manifest checks run only after every creative and asset has passed the checks above.
        MarketingVisualPolicy.ValidateManifest(submission, context);
        MarketingFinishedArtworkPolicy.ValidateManifest(submission, context);
    }

    public static void ValidateCreative(
        MarketingCreativeDefinition creative,
        MarketingGoalBinding binding,
        IReadOnlyCollection<string> sourceIds)
    {
        // PlannedDate must fall within 30 days starting at StartsOn, inclusive of day 0 and
        // exclusive of day 30. Blog captions may reach 16000 characters; all others 3500.
        if (creative is null || creative.Id == Guid.Empty
            || !Channels.Contains(creative.Channel, StringComparer.Ordinal)
            || !Formats.Contains(creative.Format, StringComparer.Ordinal)
            || !Text(creative.Title, 1, 200)
            || (creative.Outlet is not null && !Text(creative.Outlet, 1, 160))
            || !Text(creative.Caption, 1, creative.Format == "Blog" ? 16000 : 3500)
            || creative.SourceIds is not { Length: > 0 and <= 12 }
            || creative.SourceIds.Any(x => !sourceIds.Contains(x))
            || creative.SourceIds.Distinct().Count() != creative.SourceIds.Length
            || creative.PlannedDate < binding.StartsOn || creative.PlannedDate >= binding.StartsOn.AddDays(30)
            || creative.Scenes is null)
            throw new ArgumentException("Each piece needs finished copy, its channel, date and current business sources.");
        // True when the pairing is rejected. Accepted pairs: Email/Email, Blog/Blog, X with Post,
        // Image or FinishedImage, and Instagram or TikTok with Image, Carousel or Video.
        bool channelMatches = creative.Channel == "Email" && creative.Format != "Email"
            || creative.Channel == "Blog" && creative.Format != "Blog"
            || creative.Channel == "X" && creative.Format is not ("Post" or "Image" or "FinishedImage")
            || creative.Format is "Post" or "FinishedImage" && creative.Channel != "X"
            || creative.Channel is "Instagram" or "TikTok" && creative.Format is not ("Image" or "Carousel" or "Video");
        // Scene counts: none for Email, Blog, Post and FinishedImage, exactly one for Image, two
        // to six for Carousel and Video.
        if (channelMatches
            || creative.Format is "Email" or "Blog" or "Post" or "FinishedImage" && creative.Scenes.Length != 0
            || creative.Format == "Image" && creative.Scenes.Length != 1
            || creative.Format == "Carousel" && creative.Scenes.Length is < 2 or > 6
            || creative.Format == "Video" && creative.Scenes.Length is < 2 or > 6)
            throw new ArgumentException("Choose a finished format that fits the selected channel.");
        if (creative.Channel == "X")
            MarketingXDraftPolicy.Validate(creative.Caption);
        // Text rejects null, so optional scene text must be an empty string rather than null.
        foreach (var scene in creative.Scenes)
            if (scene is null || !Text(scene.Headline, 1, 90)
                || !Text(scene.SupportingText, 0, 200) || !Text(scene.CallToAction, 0, 60))
                throw new ArgumentException("Each visual needs a headline of 1–90 characters, supporting text of 0–200 characters and a call to action of 0–60 characters. Use empty strings for optional text.");
        // DestinationUrl is optional; when present it must be absolute HTTPS without user info.
        if (creative.DestinationUrl is { } destination &&
            (!Uri.TryCreate(destination, UriKind.Absolute, out var uri)
             || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)))
            throw new ArgumentException("Use a public HTTPS destination without embedded credentials.");
    }

    private static int ValidateAsset(MarketingCreativeAsset asset, MarketingCreativeDefinition creative)
    {
        // 11184812 is 4 × ceil(8388608 / 3), the longest Base64 for an 8 MiB file, so oversized
        // strings are refused before decoding. FinishedImage assets, and Email or Blog assets
        // marked ExternalArtwork, must be ExternalArtwork with dimensions accepted by
        // MarketingFinishedArtworkPolicy. Every other asset has no ArtworkKind and is 1080 wide:
        // 1920 tall for TikTok or Video, 1350 otherwise. For example, Instagram Image is 1080×1350
        // and Instagram Video is 1080×1920.
        if (asset.Id == Guid.Empty || asset.Base64 is null
            || asset.Base64.Length > 11184812
            || asset.Sha256?.Length != 64
            || (creative.Format == "FinishedImage"
                || creative.Format is "Email" or "Blog" && asset.ArtworkKind == "ExternalArtwork"
                ? asset.ArtworkKind != "ExternalArtwork" || !MarketingFinishedArtworkPolicy.Dimensions(asset.Width, asset.Height)
                : asset.ArtworkKind is not null || asset.Width != 1080
                    || asset.Height != (creative.Channel == "TikTok" || creative.Format == "Video" ? 1920 : 1350)))
            throw new ArgumentException("Media needs its original bytes, size and fingerprint.");

        byte[] bytes;
        try { bytes = Convert.FromBase64String(asset.Base64); }
        catch (FormatException) { throw new ArgumentException("A media file could not be decoded."); }
        // The 32-byte minimum keeps the fixed-offset header reads below in range. The comparison
        // is ordinal against uppercase hex, so a lowercase Sha256 fails.
        if (bytes.Length is < 32 or > MaximumAssetBytes
            || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), asset.Sha256, StringComparison.Ordinal))
            throw new ArgumentException("A media file changed. Render and save it again.");
        // Videos need an MP4 whose bytes 4–7 are the "ftyp" box type. Every other format must be a
        // PNG whose 8-byte signature matches and whose big-endian IHDR width and height at offsets
        // 16 and 20 equal the declared size.
        if (creative.Format == "Video")
        {
            // A null duration matches "not >= 4" and is rejected; only 4 through 60 seconds pass.
            if (asset.MimeType != "video/mp4" || asset.DurationSeconds is not >= 4 or > 60
                || !bytes.AsSpan(4, 4).SequenceEqual("ftyp"u8))
                throw new ArgumentException("A video needs a finished MP4 and its measured duration.");
        }
        else if (asset.MimeType != "image/png" || asset.DurationSeconds is not null
                 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
                 || BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)) != asset.Width
                 || BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)) != asset.Height)
            throw new ArgumentException("An image needs a finished PNG with matching dimensions.");

        // Runs only after the type and header checks above have passed, on the decoded bytes.
        MarketingMediaValidation.Validate(bytes, asset);

        return bytes.Length;
    }

    /// <summary>
    /// The minimum applies to the trimmed length and the maximum to the raw length, so "  " fails
    /// with min 1 but passes with min 0. Control characters other than newline, carriage return and
    /// tab are rejected.
    /// </summary>
    private static bool Text(string? value, int min, int max) =>
        value is not null && value.Trim().Length >= min && value.Length <= max
        && !value.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t'));
}
