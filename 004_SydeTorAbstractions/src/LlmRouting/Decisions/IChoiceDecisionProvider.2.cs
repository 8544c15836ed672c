namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Resolves the API key behind a stateless connection reference after the caller has
/// admitted it against scope, region and policy. Keys must never be contained in a
/// request, provider, audit event or UI snapshot.
/// </summary>
public interface IDecisionCredentials
{
    /// <summary>
    /// A null result means no key is available for the name. Callers must admit the reference
    /// before resolving it.
    /// </summary>
    Task<string?> ResolveAsync(string name, CancellationToken ct);
}

/// <summary>
/// Stateless LLM adapter used by the deterministic decision pipeline: a prompt is sent,
/// one decision is returned. There is no conversation state, memory, tool loop or
/// provider-side fallback. A returned <see cref="ChoiceDecision"/> still addresses only
/// caller-supplied candidates and must be validated before use.
/// </summary>
public interface IChoiceDecisionProvider
{
    /// <summary>
    /// This is the provider's identifier. It carries no credential, because keys stay out of
    /// providers.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The connection is a reference, and any key is obtained through IDecisionCredentials rather
    /// than passed in.
    /// </summary>
    Task<ChoiceDecision> ChooseAsync(
        DecisionConnection connection,
        ChoiceDecisionRequest request,
        CancellationToken ct = default);
}
