/*
 * Turns a campaign creative's saved PNG artwork into an inline email attachment and builds the
 * HTML body that refers to it by content id. Media decodes the image and checks it against the
 * media contract. Html rejects any non-inline image and links the artwork when the creative has a
 * destination.
 */
using System;
using System.Net;
using SydeTor.Agent.BusinessDispatch;

namespace SydeTor.Agent.Marketing
{
    /// <summary>
    /// A campaign creative's original approved artwork, attached to its draft value and
    /// projected into the same exact inline MIME image only when approved email is sent.
    /// </summary>
    public static class MarketingEmailArtwork
    {
        public const string ResourcePrefix = "campaign-art:";

        /// <summary>
        /// For revision 3 this gives "campaign-art:", the campaign id as 32 hex digits, "_3_", then
        /// the asset id as 32 hex digits.
        /// </summary>
        public static string Resource(Guid campaignId, int revision, Guid assetId)
            => ResourcePrefix + campaignId.ToString("N") + "_" + revision + "_" + assetId.ToString("N");

        public static BusinessMessageMedia Media(
            Guid campaignId,
            int revision,
            MarketingCreativeAsset asset)
        {
            // Invalid base64 throws FormatException here, before any media is built.
            var bytes = Convert.FromBase64String(asset.Base64);
            var media = new BusinessMessageMedia(
                Resource(campaignId, revision, asset.Id),
                "campaign-image.png",
                "image/png",
                bytes.Length,
                asset.Sha256,
                "inline",
                "campaign-" + asset.Id.ToString("N") + "-" + asset.Sha256[..16]);
            BusinessMessageMediaContract.Validate([media]);
            // After the contract check, the asset must declare PNG, and its decoded bytes must
            // satisfy MatchesBytes for this record.
            if (asset.MimeType != "image/png" ||
                !BusinessMessageMediaContract.MatchesBytes(media, bytes))
                throw new ArgumentException("The original email image must match its saved PNG bytes and hash.");
            return media;
        }

        public static string Html(
            MarketingCreativeDefinition creative,
            BusinessMessageMedia image)
        {
            BusinessMessageMediaContract.Validate([image]);
            if (image.Disposition != "inline")
                throw new ArgumentException("An email graphic needs an exact inline image.");
            // Encoding runs before line breaks become <br /> tags, so caption text is escaped but
            // the inserted tags are not. CRLF and lone CR are first folded to LF so that each
            // break yields one tag.
            var caption = WebUtility.HtmlEncode(creative.Caption)
                .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br />");
            var imageAlt = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(creative.Title)
                ? "Campaign artwork" : creative.Title!);
            var reference = "cid:" + WebUtility.HtmlEncode(image.ContentId);
            var graphic = $"<img alt=\"{imageAlt}\" src=\"{reference}\" " +
                "style=\"display:block;width:100%;height:auto;border:0\" />";
            var action = string.Empty;
            if (creative.DestinationUrl is { } url)
            {
                // Only absolute HTTPS URLs without user info are accepted; any other destination
                // throws.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var destination) ||
                    destination.Scheme != Uri.UriSchemeHttps ||
                    destination.UserInfo.Length != 0)
                    throw new ArgumentException("The email action needs an exact public HTTPS destination.");
                var encodedUrl = WebUtility.HtmlEncode(url);
                // With a destination, the image becomes a link, and a button to the same URL
                // follows the caption; without one, action stays empty.
                graphic = $"<a href=\"{encodedUrl}\" style=\"display:block;text-decoration:none\">{graphic}</a>";
                action = "<p style=\"margin:24px 0\"><a href=\"" + encodedUrl +
                    "\" style=\"display:inline-block;padding:14px 22px;border-radius:8px;" +
                    "background-color:#172033;color:#ffffff;font-size:16px;line-height:20px;" +
                    "font-weight:bold;text-decoration:none\">Take a look</a></p>";
            }
            var title = WebUtility.HtmlEncode(creative.Title);
            return "<!doctype html><html><body><main style=\"max-width:640px;margin:auto;" +
                "font-family:Arial,sans-serif;color:#172033\"><h1>" + title + "</h1>" +
                graphic + "<p>" + caption + "</p>" + action + "</main></body></html>";
        }
    }
}
