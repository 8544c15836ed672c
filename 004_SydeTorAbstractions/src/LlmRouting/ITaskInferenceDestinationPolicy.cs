/*
 * Answers per conversation id; true means task execution must stay on-device, and the token has no
 * default, so every caller must pass one.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Host-owned conversation policy for the external-provider consent
/// boundary. Asks whether task execution for a conversation requires an
/// on-device inference destination; the host owns persistence, trust scope,
/// revocation and presentation of that decision.
/// </summary>
public interface ITaskInferenceDestinationPolicy
{
    Task<bool> RequiresLocalInferenceAsync(string conversationId, CancellationToken ct);
}
