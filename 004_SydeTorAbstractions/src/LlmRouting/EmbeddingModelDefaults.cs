/*
 * Fixes the embedding model used for search: its provider, model tag, artifact digest, family
 * name, vector length and context window, plus the older, larger model that migration also
 * accepts. The model checks trim the name and compare without regard to case, but the family check
 * does not trim.
 */
namespace SydeTor.Abstractions.LlmRouting;

public static class EmbeddingModelDefaults
{
    public const string Provider = "Ollama";
    public const string Model = "qwen3-embedding:0.6b";
    public const string ArtifactDigest = "ac6da0dfba84a81fdbfbaf330198c33cd77c4cdfc53e8bc50eb581914a15621d";
    /// <summary>
    /// The family check matches this exact name or any name beginning with it followed by a colon,
    /// so the legacy 8B tag also counts as the pinned family.
    /// </summary>
    public const string Family = "qwen3-embedding";
    /// <summary>
    /// The pinned model yields 1024-entry vectors and the legacy model 4096, so vectors stored by
    /// the two models differ in length.
    /// </summary>
    public const int Dimension = 1024;
    public const int OllamaContextWindowTokens = 2048;

    public const string LegacyModel8B = "qwen3-embedding:8b";
    public const string LegacyArtifactDigest = "64b933495768fbd3b87c20583d379728a07471e0c66733a9df87cd1901b3c44b";
    public const int LegacyDimension8B = 4096;

    /// <summary>
    /// A null name gives false, since the null result of the trim is compared with a non-null
    /// constant.
    /// </summary>
    public static bool IsPinnedModel(string? model) =>
        string.Equals(model?.Trim(), Model, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Models from which a migration is permitted: the pinned 0.6B default or the
    /// legacy 8B model.
    /// </summary>
    public static bool IsSupportedMigrationModel(string? model) =>
        IsPinnedModel(model) ||
        string.Equals(model?.Trim(), LegacyModel8B, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the model name is the pinned family itself or any tag within it.
    /// </summary>
    public static bool IsPinnedFamily(string? model) =>
        !string.IsNullOrWhiteSpace(model) &&
        (model.StartsWith($"{Family}:", StringComparison.OrdinalIgnoreCase) ||
            model.Equals(Family, StringComparison.OrdinalIgnoreCase));
}
