namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional warmup contract for a selected model that accepts picture/video
/// input through this provider. The result describes this app installation
/// and must never implicitly download or upgrade a user's model.
/// </summary>
public interface ILlmVisionModelPreparer
{
    Task<LlmPreparedVisionModel> PrepareVisionModelAsync(
        string model,
        CancellationToken cancellationToken = default);
}
