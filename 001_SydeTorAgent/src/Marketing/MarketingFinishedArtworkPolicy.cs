namespace SydeTor.Agent.Marketing;

/// <summary>Exact receipt for one immutable internal-original PNG chosen by the operator.</summary>
/// <param name="CreativeId">The single image creative this file may become.</param>
/// <param name="AssetId">The draft asset row that will receive it.</param>
/// <param name="Kind">Always ExternalArtwork.</param>
/// <param name="SourceSha256">Digest supplied by the host route.</param>
/// <param name="Sha256">Digest of the staged bytes.</param>
/// <param name="Width">Declared unscaled PNG width.</param>
/// <param name="Height">Declared unscaled PNG height.</param>
/// <param name="ImportedAt">Host receipt time; outside the model context hash.</param>
/// <param name="ContextHash">Opaque environment hash, outside the model context hash.</param>
public sealed record MarketingArtworkSource(
    Guid CreativeId, Guid AssetId, string Kind, string SourceSha256, string Sha256,
    int Width, int Height, DateTimeOffset ImportedAt, string ContextHash);

/// <summary>Exact manifest contract for ordinary external PNG artwork.</summary>
public static class MarketingFinishedArtworkPolicy
{
    public const string Format = "FinishedImage", Kind = "ExternalArtwork", Capability = "finished-artwork.v1";
    public const string SubmitTool = "crm.marketing_drafts_submit_v4";
    /// <summary>Whether this otherwise ordinary submission declares an external-artwork file.</summary>
    public static bool HasMarkers(MarketingCampaignSubmission submission) => submission.ArtworkSources is not null
        || submission.Creatives?.Any(x => x?.Format == Format) == true
        || submission.Assets?.Any(x => x?.ArtworkKind is not null) == true;
    /// <summary>One bounded PNG size, no more than twice as tall as wide or twice as wide as tall.</summary>
    public static bool Dimensions(int width, int height) => width >= 320 && width <= 4096
        && height >= 320 && height <= 4096 && (long)width * height <= 16_777_216L
        && width * 2 >= height && width <= height * 2;

    /// <summary>Validates that every finished image has one unique, unaltered local source decision.</summary>
    public static void ValidateManifest(MarketingCampaignSubmission submission, MarketingCrmContext context)
    {
        var creatives = submission.Creatives.Where(x => x.Format == Format
            || (x.Format is "Email" or "Blog" && submission.Assets.Any(a => a.CreativeId == x.Id && a.ArtworkKind is not null))).ToArray();
        if (creatives.Length == 0)
        {
            if (submission.ArtworkSources is not null || submission.Assets.Any(x => x.ArtworkKind is not null))
                throw new ArgumentException("External artwork must belong to a finished X image, email or webpage.");
            return;
        }
        var sources = submission.ArtworkSources;
        if (sources is not { Length: > 0 and <= 12 } || sources.Length != creatives.Length
            || sources.Any(x => x is null) || sources.Select(x => x.AssetId).Distinct().Count() != sources.Length
            || sources.Select(x => x.CreativeId).Distinct().Count() != sources.Length)
            throw new ArgumentException("Keep one exact external-artwork import receipt for every imported image.");
        foreach (var source in sources)
        {
            var creative = creatives.SingleOrDefault(x => x.Id == source.CreativeId);
            var asset = submission.Assets.SingleOrDefault(x => x.Id == source.AssetId && x.CreativeId == source.CreativeId);
            if (creative is null || creative.Format == Format && creative.Channel != "X"
                || asset is null || source.Kind != Kind || asset.ArtworkKind != Kind
                || source.ContextHash != context.ContextHash || source.ContextHash != submission.Binding.ContextHash
                || source.SourceSha256 != source.Sha256 || source.Sha256 != asset.Sha256 || source.Sha256.Length != 64 || !source.Sha256.All(Uri.IsHexDigit)
                || source.Width != asset.Width || source.Height != asset.Height || !Dimensions(source.Width, source.Height)
                || source.ImportedAt == default)
                throw new ArgumentException("The external artwork differs from its original file, creative or current business source.");
        }
    }
}
