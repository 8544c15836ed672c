using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Abstractions.Knowledge;

/// <summary>Stable knowledge-graph anchor ids derived from agent keys.</summary>
public static class AgentKnowledgeAnchors
{
    /// <summary>
    /// The same key (trimmed, ignoring case) always gives the same id: the first 16 bytes of the
    /// SHA-256 of "agent:" plus the lower-cased key.
    /// </summary>
    public static Guid ForAgent(string agentKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentKey);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("agent:" + agentKey.Trim().ToLowerInvariant()));
        return new Guid(hash.AsSpan(0, 16));
    }
}
