namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Tells model families apart by their ids, for lists that should offer only models that can chat.
/// </summary>
public static class ModelWorkloadFamilies
{
    private static readonly string[] EmbeddingMarkers = ["embed", "bge-", "all-minilm"];

    /// <summary>
    /// True for ids of text-embedding models, such as <c>nomic-embed-text</c> or
    /// <c>text-embedding-3-small</c>, which produce vectors and cannot answer a chat.
    /// </summary>
    public static bool IsEmbeddingOnly(string? model) =>
        !string.IsNullOrWhiteSpace(model)
        && EmbeddingMarkers.Any(marker => model.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
