#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Resolves an <see cref="AgenticProfile"/> for a conversation.
/// Implementations choose between explicit selection, domain-based inference,
/// stored conversation profile, or a default fallback.
/// </summary>
public interface IProfileResolver
{
    /// <summary>
    /// Resolves the effective <see cref="AgenticProfile"/> for the conversation.
    /// </summary>
    Task<ResolvedProfile> ResolveAsync(
        string conversationId,
        Guid? explicitProfileId = null,
        CancellationToken ct = default);
}
