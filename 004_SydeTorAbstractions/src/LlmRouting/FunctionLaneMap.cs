/*
 * Picks a work lane for a model request from its function name and an optional task demand, and
 * gives each lane a display name and a description. Resolve applies its rules in a fixed order,
 * and the first rule that matches wins: embedding names first, then frontier gating or high-stakes
 * complexity, then the evidence-workspace surface, then the deep and chat name sets, and finally
 * the background lane.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Maps known model functions and agent use-cases to work lanes. Unknown
/// function names fall back to the background lane.
/// </summary>
public static class FunctionLaneMap
{
    /// <summary>
    /// Lookups ignore case, but the name must otherwise match exactly after trimming. So
    /// "Coding-Assistant" matches, while "coding assistant" does not.
    /// </summary>
    private static readonly HashSet<string> DeepFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "coding-assistant",
        "code-generation",
        "workflow-planning",
        "business-setup-planning",
        "business-prospecting-planning",
        "data-analysis",
        "crm-analysis",
        "document-processing",
        "agent-instruction-chat",
        "vibe-builder",
        "system-optimization",
        "prompt-optimization",
        "institutional-knowledge-query"
    };

    /// <summary>
    /// The "default" entry sends requests named "default" to chat, whereas an empty or unknown name
    /// falls through to background.
    /// </summary>
    private static readonly HashSet<string> ChatFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "agent-chat",
        "chatbot",
        "agent-loop",
        "content-generation",
        "faq-answering",
        "ticket-response",
        "business-prospecting-drafting",
        "translation",
        "troubleshooting",
        "vision",
        "visual-analysis",
        "captcha-solving",
        "image-generation",
        "default"
    };

    public static LlmWorkLane Resolve(
        string functionType,
        LlmTaskDemand? demand = null,
        bool isFrontierGated = false)
    {
        // A null function name becomes empty. An empty name matches neither set, so it ends in the
        // background lane unless the demand or gating sends it to deep.
        var normalized = functionType?.Trim() ?? string.Empty;

        // Embedding names are checked first, so an embedding request goes to the embedding lane
        // even when it is gated or high-stakes. Example: " text-embedding " trims to a match and
        // returns Embedding even with isFrontierGated set to true.
        if (string.Equals(normalized, "text-embedding", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "image-embedding", StringComparison.OrdinalIgnoreCase))
            return LlmWorkLane.Embedding;

        // Demand overrides the name. Example: "chatbot" with HighStakes complexity resolves to
        // Deep, not Chat.
        if (isFrontierGated || demand?.Complexity == LlmTaskComplexity.HighStakes)
            return LlmWorkLane.Deep;

        if (demand?.Surface == LlmWorkSurface.EvidenceWorkspace)
            return LlmWorkLane.Deep;

        if (DeepFunctions.Contains(normalized))
            return LlmWorkLane.Deep;

        if (ChatFunctions.Contains(normalized))
            return LlmWorkLane.Chat;

        return LlmWorkLane.Background;
    }

    /// <summary>
    /// Lane values other than the four named ones show as "Automatic", and Description handles them
    /// the same way.
    /// </summary>
    public static string DisplayName(LlmWorkLane lane) => lane switch
    {
        LlmWorkLane.Background => "Background & Inbox",
        LlmWorkLane.Chat => "Everyday Chat",
        LlmWorkLane.Deep => "Deep Work & Matters",
        LlmWorkLane.Embedding => "Search Embeddings",
        _ => "Automatic"
    };

    public static string Description(LlmWorkLane lane) => lane switch
    {
        LlmWorkLane.Background => "Quiet inbox cleanup, filing, summaries, and background extraction. Prefers free local AI on AC power.",
        LlmWorkLane.Chat => "Tala and quick interactive questions. Prefers your connected AI subscriptions first, then APIs, then local AI.",
        LlmWorkLane.Deep => "Matters legal/evidence review, planning, and coding. Requires a top-tier model unless you approve a fallback once.",
        LlmWorkLane.Embedding => "Pinned search-index model managed safely with index rebuild checks.",
        _ => "Automatic model selection."
    };
}
