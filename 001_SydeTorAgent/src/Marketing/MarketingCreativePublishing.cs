/*
 * Contracts that turn approved marketing creatives into local assets. A renderer takes the
 * creatives and the business name. A visual variant also takes visual content, which a separate
 * source reads from the business website for a context hash. A video encoder joins scene PNGs into
 * one MP4. Action kinds name the review and download surfaces.
 */
using System.Security.Cryptography;

namespace SydeTor.Agent.Marketing;

public enum MarketingCreativeActionKind
{
    EmailReview,
    XComposer,
    SocialVideoReview,
    DownloadText,
    DownloadMedia,
    DownloadWebpage,
}

/// <summary>Renders immutable approved creatives to local user-auditable bytes.</summary>
public interface IMarketingCreativeRenderer
{
    Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Inherits the renderer without visuals, so an implementation must provide both RenderAsync
/// overloads.
/// </summary>
public interface IMarketingVisualCreativeRenderer : IMarketingCreativeRenderer
{
    Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        MarketingVisualContent[] visuals,
        CancellationToken cancellationToken = default);
}

public interface IMarketingWebsiteVisualSource
{
    Task<MarketingVisualContent[]> ReadAsync(
        string businessWebsite,
        string contextHash,
        CancellationToken cancellationToken = default);
}

/// <summary>Encodes exactly-sized scene PNGs to one immutable MP4/H.264 user artifact.</summary>
public interface IMarketingVideoEncoder
{
    /// <summary>
    /// Every PNG must match width and height, and each scene stays on screen for secondsPerScene.
    /// For example, 4 scenes at 3 seconds give a 12-second video.
    /// </summary>
    Task<byte[]> EncodeAsync(
        byte[][] pngFrames,
        int width,
        int height,
        int secondsPerScene,
        CancellationToken cancellationToken = default);
}
