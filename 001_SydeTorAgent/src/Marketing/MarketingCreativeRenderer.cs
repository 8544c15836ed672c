using System.Buffers.Binary;

namespace SydeTor.Agent.Marketing;

public enum MarketingCreativeActionKind
{
    EmailReview,
    XComposer,
    SocialVideoReview,
    DownloadText,
    DownloadMedia,
    DownloadWebpage
}

/// <summary>Bounds visual extraction; callers fall back to their deterministic supplied claims.</summary>
public interface IMarketingWebsiteVisualSource
{
    Task<MarketingVisualContent[]> ReadAsync(string businessWebsite, string contextHash, CancellationToken cancellationToken = default);
}

/// <summary>Expands only a validated brief into fixed SVG artwork; arbitrary SVG is never executed.</summary>
public interface IMarketingCreativeRenderer
{
    Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        CancellationToken cancellationToken = default);
}

public interface IMarketingVisualCreativeRenderer : IMarketingCreativeRenderer
{
    Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        MarketingVisualContent[] visuals,
        CancellationToken cancellationToken = default);
}

public interface IMarketingVideoEncoder
{
    /// <summary>Renders 1–24 trusted opaque RGB frames into a finite self-contained MP4 preview asset.</summary>
    Task<byte[]> EncodeAsync(
        byte[][] pngFrames,
        int width,
        int height,
        int secondsPerScene,
        CancellationToken cancellationToken = default);
}
