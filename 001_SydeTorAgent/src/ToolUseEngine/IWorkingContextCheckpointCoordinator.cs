using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Publishes a turn's compacted working context as a durable checkpoint and rebuilds a provider
/// transcript from the current sources when the provider context cannot be carried over.
/// </summary>
public interface IWorkingContextCheckpointCoordinator
{
    /// <summary>The retention limits checkpoints are written under.</summary>
    WorkingContextRetentionPolicy Retention { get; }

    /// <summary>
    /// Saves <paramref name="result"/> as the next generation of <paramref name="state"/>. False
    /// when another writer got there first or the source proof does not allow it; a publication
    /// that only covers the current turn sets <see cref="WorkingContextState.LastPublicationWasTurnOnly"/>.
    /// </summary>
    Task<bool> PublishAsync(
        WorkingContextState state,
        WorkingContextCompactionResult result,
        IReadOnlyList<ChatMessage> durableTranscript,
        CancellationToken ct,
        bool requireDurable = false);

    /// <summary>A provider transcript rebuilt from the current sources, or null when that is not possible.</summary>
    Task<IReadOnlyList<ChatMessage>?> ReconstructProviderAsync(
        WorkingContextState state,
        IReadOnlyList<ChatMessage> providerTranscript,
        CancellationToken ct);
}
