namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Stable work identity for a subscription-native image operation. The gateway persists this
/// immediately after lease acquisition; model sidecars may resume only from the same operation,
/// authority generation and account scope.
/// </summary>
public sealed record SubscriptionImageJobRequest(
    Guid OperationId,
    string Provider,
    string Model,
    string AccountScopeHash,
    string Prompt,
    string RequestedAspectRatio,
    int MaxAcceptedOutputs,
    int MaxOriginalBytes,
    DateTimeOffset DeadlineUtc);

public sealed record SubscriptionImageJobExecution(
    Func<CancellationToken, Task> RequireCurrentAuthorityAsync,
    Func<string, CancellationToken, Task> RecordNativeThreadAsync,
    Func<string, string, CancellationToken, Task> RecordTurnDispatchIntentAsync,
    Func<byte[], LlmGeneratedImage> ValidateOriginal);

/// <summary>
/// Terminal, bounded native-image evidence. The active thread belongs to the swarm, not the sidecar;
/// a worker may pin a prewarmed replacement without losing the exact turn/item/request produced before it.
/// </summary>
public sealed record SubscriptionImageJobResult(
    string Provider,
    string Model,
    string AccountScopeHash,
    string ThreadId,
    string TurnId,
    string ItemId,
    [property: System.Text.Json.Serialization.JsonIgnore]
    LlmGeneratedImage Image,
    // Bounded, redacted provider evidence. Swarm-owned controllers validate proof identity,
    // transcript digest and host-load conditions before marking a Grok result accepted.
    string? ObservedBackend = null,
    string? ProviderProofId = null,
    string? ProviderProofSha256 = null);
