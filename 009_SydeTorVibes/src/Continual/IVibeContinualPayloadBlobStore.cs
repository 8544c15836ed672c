using SydeTor.Chat;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Blob storage for the Continual objective's last assistant response (images and larger
/// payloads), partitioned by workspace + objective so deletes are deterministic.
/// </summary>
public interface IVibeContinualPayloadBlobStore
{
    Task SaveAssistantImagesAsync(
        Guid objectiveId,
        IReadOnlyList<ChatImageAttachment> images,
        CancellationToken ct = default);

    Task<IReadOnlyList<ChatImageAttachment>?> LoadAssistantImagesAsync(
        Guid objectiveId,
        CancellationToken ct = default);

    Task DeleteAssistantImagesAsync(
        Guid objectiveId,
        CancellationToken ct = default);
}
