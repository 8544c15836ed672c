/*
 * Checks the provenance records of website images against the CRM business website and context
 * hash. Website normalizes an HTTPS business URL. Identity derives a deterministic Guid from a
 * source's fields. ValidateSource checks one source, including that its Id equals that Guid.
 * ValidateManifest requires the submitted sources to be exactly the set of asset ids the scenes
 * reference, then validates each one. Any failure throws ArgumentException.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Marketing;

/// <summary>Validates immutable business imagery provenance and public-source URLs.</summary>
public static class MarketingVisualPolicy
{
    public const int MaximumAssets = 12;
    public const int MaximumEncodedBytes = 4 * 1024 * 1024;
    public const long MaximumCorpusBytes = 32L * 1024 * 1024;
    /// <summary>
    /// 4000x4000 is exactly 16,000,000 and passes, while 4001x4000 fails.
    /// </summary>
    public const int MaximumPixels = 16_000_000;

    public static string Website(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && LeadResearchUrlPolicy.TryGetBusinessUri(value, out _)
            && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
            && uri.Query.Length == 0 && uri.AbsoluteUri.Length <= 2048
            ? uri.AbsoluteUri
            : throw new ArgumentException(
                "Review the current HTTPS business website in CRM before importing imagery.");

    public static Guid Identity(MarketingVisualSource source)
    {
        // The fields are joined with newlines in a fixed order; changing that order or the
        // separator changes every stored Id.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{source.Website}\n{source.PageUrl}\n{source.ImageUrl}\n{source.SourceSha256}\n{source.Sha256}\n{source.ContextHash}"));
        // The Guid uses the first 16 bytes of the SHA-256 digest.
        return new Guid(hash.AsSpan(0, 16));
    }

    public static void ValidateSource(
        MarketingVisualSource? source,
        string website,
        string contextHash)
    {
        // Website(website) itself throws when the CRM website is invalid. The page must share the
        // website's domain; the image URL needs only to pass the business-URL check. Each side
        // must lie in 32..8192, but the product is capped separately: 8192x2000 = 16,384,000
        // exceeds the pixel cap.
        if (source is null || source.Website != Website(website)
            || !Uri.TryCreate(source.PageUrl, UriKind.Absolute, out Uri? pageUri)
            || pageUri.Scheme != Uri.UriSchemeHttps || pageUri.UserInfo.Length != 0
            || !LeadResearchUrlPolicy.TryGetBusinessUri(source.PageUrl, out _)
            || pageUri.Fragment.Length != 0 || source.PageUrl.Length > 4096
            || LeadResearchUrlPolicy.Domain(pageUri) != LeadResearchUrlPolicy.Domain(new Uri(website))
            || !Hash(contextHash) || source.ContextHash != contextHash
            || !Hash(source.SourceSha256) || !Hash(source.Sha256)
            || source.Id == Guid.Empty || source.Id != Identity(source)
            || source.RetrievedAt == default || source.Width is < 32 or > 8192
            || source.Height is < 32 or > 8192
            || (long)source.Width * source.Height > MaximumPixels
            || !Uri.TryCreate(source.ImageUrl, UriKind.Absolute, out Uri? imageUri)
            || imageUri.Scheme != Uri.UriSchemeHttps
            || !LeadResearchUrlPolicy.TryGetBusinessUri(source.ImageUrl, out _)
            || imageUri.UserInfo.Length != 0
            || imageUri.Fragment.Length != 0 || imageUri.AbsoluteUri.Length > 4096)
            throw new ArgumentException(
                "The observed website image no longer matches its immutable source.");
    }

    public static void ValidateManifest(
        MarketingCampaignSubmission submission,
        MarketingCrmContext context)
    {
        // These are the distinct, sorted asset ids that scenes actually reference.
        Guid[] expected = [.. submission.Creatives.SelectMany(x => x.Scenes)
            .Where(scene => scene.VisualAssetId is not null)
            .Select(scene => scene.VisualAssetId!.Value).Distinct().Order()];
        // A missing manifest is allowed only when no scene references an image.
        if (submission.VisualSources is null)
        {
            if (expected.Length != 0) throw new ArgumentException(
                "Visual references require their exact observed-source manifest.");
            return;
        }
        int count = submission.VisualSources.Length;
        // An empty array fails even with no references. The null check comes before the Select so
        // that x.Id is never read on null. With references {A,B}, the array [A,A,B] fails on
        // length (3 ≠ 2), and [A,A] fails the id comparison.
        if (count is < 1 or > MaximumAssets
            || submission.VisualSources.Any(source => source is null)
            || expected.Length != submission.VisualSources.Length
            || !expected.SequenceEqual([.. submission.VisualSources.Select(x => x.Id).Distinct().Order()]))
            throw new ArgumentException(
                "Every referenced image needs its exact source; unused or duplicate entries are not accepted.");
        // Normalized once here so each ValidateSource call compares against the same string.
        string website = Website(context.BusinessWebsite);
        foreach (MarketingVisualSource source in submission.VisualSources)
            ValidateSource(source, website, context.ContextHash);
    }

    /// <summary>
    /// Only uppercase hex is accepted, so a lowercase SHA-256 digest is rejected.
    /// </summary>
    private static bool Hash(string? value) =>
        value is { Length: 64 }
        && value.All(character => character is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
}
