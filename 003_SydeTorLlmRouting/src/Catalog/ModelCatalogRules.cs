/*
 * Naming and family rules the router applies to models. ProviderCatalogFactory reduces a model id
 * to its canonical form (no organisation prefix, no ":latest" tag, no "@" variant, lower case), so
 * "Org/Llama3:latest" and "llama3" compare equal. ModelFamilyCatalog tells embedding and image
 * models from chat models by their names, so a route never runs a function its model cannot
 * serve. ModelScoutDefaults holds the fixed limits the replacement search and image routing use,
 * and ModelScoutFunctionCatalog the function names the router treats specially.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Catalog;

public static class ModelScoutFunctionCatalog
{
    public const string ImageGeneration = "image-generation";
    public const string Vision = "vision";
    public const string Embedding = "text-embedding";

    /// <summary>True for the functions that produce vectors rather than text.</summary>
    public static bool IsEmbedding(string? functionType)
        => string.Equals(functionType, Embedding, StringComparison.OrdinalIgnoreCase)
           || string.Equals(functionType, "image-embedding", StringComparison.OrdinalIgnoreCase);
}

public static class ProviderCatalogFactory
{
    public static string CanonicalValue(string? model)
    {
        var value = (model ?? string.Empty).Trim().ToLowerInvariant();
        var at = value.IndexOf('@');
        if (at > 0) value = value[..at].TrimEnd();
        var slash = value.LastIndexOf('/');
        if (slash >= 0) value = value[(slash + 1)..];
        if (value.EndsWith(":latest", StringComparison.Ordinal)) value = value[..^":latest".Length];
        return value;
    }
}

public static class ModelFamilyCatalog
{
    private static readonly string[] EmbeddingMarkers = ["embed", "bge-", "e5-", "minilm", "gte-"];
    private static readonly string[] ImageMarkers = ["dall-e", "gpt-image", "imagen", "stable-diffusion", "sdxl", "flux"];

    public static bool IsEmbeddingModel(string model) => HasMarker(model, EmbeddingMarkers);

    public static bool IsImageModel(string model) => HasMarker(model, ImageMarkers);

    /// <summary>An embedding model serves only embedding functions; a chat model never does.</summary>
    public static bool CanRunFunction(string model, string functionType)
    {
        if (ModelScoutFunctionCatalog.IsEmbedding(functionType)) return IsEmbeddingModel(model);
        if (IsEmbeddingModel(model)) return false;
        return !IsImageModel(model) || string.Equals(functionType, ModelScoutFunctionCatalog.ImageGeneration, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasMarker(string model, string[] markers)
    {
        var canonical = ProviderCatalogFactory.CanonicalValue(model);
        return markers.Any(marker => canonical.Contains(marker, StringComparison.Ordinal));
    }
}

public static class ModelScoutDefaults
{
    /// <summary>How many sibling routes a replacement search probes after the matching primary.</summary>
    public const int ReferenceSiblingLimit = 3;

    /// <summary>The lowest tier the router picks on its own for work nobody reviews first, such as images.</summary>
    public const ModelScoutTier MinimumAutonomousTier = ModelScoutTier.Balanced;

    /// <summary>
    /// Two models share a policy identity when their canonical names name the same model family
    /// and size: the part before the tag, plus the tag's size (up to its first '-') when both
    /// have one, so "llama3:8b" and "llama3:8b-q4" share one while "llama3:70b" does not.
    /// </summary>
    public static bool SameCanonicalPolicyIdentity(string left, string right)
    {
        var a = ProviderCatalogFactory.CanonicalValue(left);
        var b = ProviderCatalogFactory.CanonicalValue(right);
        if (a == b) return true;
        var (familyA, tagA) = Split(a);
        var (familyB, tagB) = Split(b);
        return familyA == familyB && (tagA is null || tagB is null || tagA == tagB);
    }

    private static (string Family, string? Tag) Split(string canonical)
    {
        var colon = canonical.IndexOf(':');
        return colon < 0 ? (canonical, null) : (canonical[..colon], canonical[(colon + 1)..].Split('-')[0]);
    }
}

public static class ImageGenerationCostEstimator
{
    /// <summary>The tokens an image prompt is billed as: about one per four characters, at least one.</summary>
    public static long CountRequestTokens(string prompt)
        => Math.Max(1, ((prompt ?? string.Empty).Length + 3) / 4);
}
