/*
 * Holds the agent options bound from the Agent configuration section, with defaults that enable
 * the startup run and cap injected memories at 20.
 */
namespace SydeTor.Agent;

/// <summary>
/// Configuration for the standalone agent runtime that composes LLM, memory, and embedding.
/// Bound from the "Agent" configuration section.
/// </summary>
public sealed class AgentSettings
{
    /// <summary>
    /// The lifecycle service reads Enabled, Prompt and ModelSelector from this section; with
    /// AgentRuntime the default empty Prompt makes the startup run fail and log an error.
    /// </summary>
    public const string SectionName = "Agent";

    /// <summary>Gates the startup run so the API host can register regardless of LLM reachability.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Prompt sent on the startup run.</summary>
    public string Prompt { get; set; } = string.Empty;

    /// <summary>Maximum number of remembered memories injected into the prompt.</summary>
    public int MaxMemories { get; set; } = 20;

    /// <summary>Request timeout in seconds for LLM calls.</summary>
    public int LlmTimeoutSeconds { get; set; } = 120;

    /// <summary>Which LLM provider (and model) the agent uses for chat/generation.</summary>
    public AgentModelSelector ModelSelector { get; set; } = new();

    /// <summary>Embedding provider (and model) for semantic memory search.</summary>
    public AgentEmbeddingSelector EmbeddingSelector { get; set; } = new();

    /// <summary>Chat-history profile (file or in-memory) and root folder for generated files.</summary>
    public AgentChatHistorySettings ChatHistory { get; set; } = new();
}
