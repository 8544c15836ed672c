namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Metadata-only scheduling lane for local model work. App-Core can promote
/// bounded routing/credential work without exposing prompts, selectable model
/// policy, or arbitrary cross-feature/cross-process priority.
/// </summary>
public enum LocalLlmSchedulingClass
{
    Standard,

    /// <summary>
    /// Bounded local/private model discovery and model-choice decisions.
    /// A warm runtime can serve it immediately; a cold one should not wait
    /// behind a video/image or other standard-lane model turn.
    /// </summary>
    RoutingDecision
}
