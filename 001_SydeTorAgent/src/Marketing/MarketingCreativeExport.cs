/*
 * Builds one self-contained HTML page for a Blog creative, with its saved PNG artwork embedded as
 * a data URI. The checks run in order: creative and artwork must match, the bytes must match the
 * stored SHA-256, media validation must pass, and any destination must be an absolute HTTPS URL
 * without user info. Only then are the title, caption and link HTML-encoded into a fixed
 * inline-styled template.
 */
using System.Security.Cryptography;
using System.Net;

namespace SydeTor.Agent.Marketing;

public static class MarketingCreativeExport
{
    public static string StandaloneHtml(
        MarketingCreativeDefinition creative,
        MarketingCreativeAsset artwork)
    {
        if (creative.Channel != "Blog" || creative.Format != "Blog" ||
            artwork.CreativeId != creative.Id || artwork.MimeType != "image/png" ||
            artwork.ArtworkKind != "ExternalArtwork")
            throw new ArgumentException("Choose this webpage's exact saved original artwork.");
        // FromBase64String throws on invalid base64. ToHexString gives uppercase hex, so a stored
        // Sha256 in lowercase never matches.
        var bytes = Convert.FromBase64String(artwork.Base64);
        if (Convert.ToHexString(SHA256.HashData(bytes)) != artwork.Sha256)
            throw new ArgumentException("The webpage artwork changed.");
        MarketingMediaValidation.Validate(bytes, artwork);
        // A null DestinationUrl is allowed and simply leaves out the call-to-action link.
        if (creative.DestinationUrl is not null &&
            (!Uri.TryCreate(creative.DestinationUrl, UriKind.Absolute, out var destination) ||
             destination.Scheme != Uri.UriSchemeHttps || destination.UserInfo.Length != 0))
            throw new ArgumentException("Use a safe HTTPS destination.");
        // The title and caption are HTML-encoded before insertion; the encoded title is reused as
        // the image alt text.
        var title = WebUtility.HtmlEncode(creative.Title);
        var caption = WebUtility.HtmlEncode(creative.Caption);
        var cta = creative.DestinationUrl is null ? "" :
            "<a class=\"cta\" href=\"" + WebUtility.HtmlEncode(creative.DestinationUrl) + "\">Take a look</a>";
        // pre-line in the copy style keeps the caption's line breaks without needing br tags.
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>" + title +
            "</title><style>body{margin:0;background:#f5f5f2;color:#172126;font:18px/1.6 " +
            "system-ui,sans-serif}main{max-width:1040px;margin:auto;padding:40px 24px}" +
            "h1{font-size:clamp(32px,6vw,64px);line-height:1.1}img{display:block;width:100%;" +
            "height:auto;border-radius:16px}.copy{white-space:pre-line;max-width:760px}.cta{" +
            "display:inline-block;background:#172126;color:white;border-radius:10px;" +
            "padding:12px 24px;text-decoration:none}</style></head>" +
            $"<body><main><h1>{title}</h1><img src=\"data:image/png;base64,{artwork.Base64}\" " +
            $"width=\"{artwork.Width}\" height=\"{artwork.Height}\" alt=\"{title}\">" +
            $"<p class=\"copy\">{caption}</p>{cta}</main></body></html>";
    }
}
