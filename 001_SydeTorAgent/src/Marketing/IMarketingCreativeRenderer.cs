/*
 * Contracts for producing marketing creatives. A renderer turns creative definitions into assets
 * for a business name. A visual renderer also accepts visual content, which a website visual
 * source reads from a business website. A video encoder turns PNG frames into encoded bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Marketing;

public interface IMarketingCreativeRenderer
{
    Task<MarketingCreativeAsset[]> RenderAsync(MarketingCreativeDefinition[] creatives,
        string businessName,
        CancellationToken cancellationToken = default);
}

public interface IMarketingVideoEncoder
{
    Task<byte[]> EncodeAsync(byte[][] pngFrames,
        int width,
        int height,
        int secondsPerScene,
        CancellationToken cancellationToken = default);
}

public interface IMarketingVisualCreativeRenderer : IMarketingCreativeRenderer
{
    /// <summary>
    /// This overload adds visuals; through the interface it also inherits the base RenderAsync,
    /// which takes no visuals.
    /// </summary>
    Task<MarketingCreativeAsset[]> RenderAsync(MarketingCreativeDefinition[] creatives,
        string businessName,
        MarketingVisualContent[] visuals,
        CancellationToken cancellationToken = default);
}

public interface IMarketingWebsiteVisualSource
{
    Task<MarketingVisualContent[]> ReadAsync(string businessWebsite,
        string contextHash,
        CancellationToken cancellationToken = default);
}
