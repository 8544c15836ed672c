/*
 * Holds tool descriptors in a concurrent dictionary keyed by tool id and answers lookups by id, by
 * owner and by keyword search. Owner comparisons ignore case. Search narrows the pool by owner and
 * hands it to Rank, which scores each tool by token overlap with the goal and orders the hits.
 * Rank is also called directly by the per-turn discovery tool.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Abstractions;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// In-memory capability catalog with keyword search.
/// Good enough for lab-scale (hundreds of tools). Swap with a vector store at 1k+ tools.
/// Thread-safe: ConcurrentDictionary underneath.
/// </summary>
public sealed class InMemoryCapabilityCatalog : ICapabilityCatalog
{
    private readonly ConcurrentDictionary<string, ToolDescriptor> _tools = new();

    public void Register(ToolDescriptor tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // The indexer overwrites an existing entry, so the last registration of an id wins.
        _tools[tool.ToolId] = tool;
    }

    public bool Unregister(string toolId)
        => !string.IsNullOrEmpty(toolId) && _tools.TryRemove(toolId, out _);

    public ToolDescriptor? Get(string toolId)
        => _tools.TryGetValue(toolId, out var t) ? t : null;

    public IReadOnlyList<ToolDescriptor> GetForAgent(string ownerAgentId)
        => _tools.Values.Where(t => string.Equals(t.OwnerAgentId, ownerAgentId, StringComparison.OrdinalIgnoreCase)).ToList();

    public IReadOnlyList<ToolDescriptor> All()
        => _tools.Values.ToList();

    public IReadOnlyList<ToolDescriptor> Search(string goal, string? ownerAgentId = null, int topK = 10)
    {
        IEnumerable<ToolDescriptor> pool = ownerAgentId is null
            ? _tools.Values
            : _tools.Values.Where(t => string.Equals(t.OwnerAgentId, ownerAgentId, StringComparison.OrdinalIgnoreCase));
        return Rank(pool, goal, topK);
    }

    /// <summary>
    /// Ranks an arbitrary pool with the catalog's token-overlap heuristics. Used by both the global search
    /// and the per-turn <see cref="CallableToolDiscovery"/>, so matching improvements reach every tool that
    /// calls <c>catalog.search_tools</c>.
    /// </summary>
    internal static IReadOnlyList<ToolDescriptor> Rank(IEnumerable<ToolDescriptor> pool, string goal, int topK)
    {
        // A blank goal skips scoring and returns the first topK tools by ordinal id.
        if (string.IsNullOrWhiteSpace(goal))
            return pool.OrderBy(tool => tool.ToolId, StringComparer.Ordinal).Take(topK).ToList();

        // Tools scoring zero are dropped; an exact case-insensitive match of the trimmed goal on
        // the tool id sorts first, then higher score, lower cost and ordinal id break ties.
        var goalTokens = Tokenize(goal);
        // A goal made only of punctuation or one-character words, such as "a ?", produces no
        // tokens and falls back to id order.
        if (goalTokens.Count == 0)
            return pool.OrderBy(tool => tool.ToolId, StringComparer.Ordinal).Take(topK).ToList();

        // Score: keyword overlap (+5 per match), tool ID token overlap (+3), description overlap (+1).
        return pool.Select(t => new { Tool = t, Score = Score(t, goalTokens) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Tool.ToolId.Equals(goal.Trim(), StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.Tool.Cost)
            .ThenBy(x => x.Tool.ToolId, StringComparer.Ordinal)
            .Take(topK)
            .Select(x => x.Tool)
            .ToList();
    }

    /// <summary>
    /// Because id and description tokens are sets, each distinct word counts once there, while a
    /// repeated keyword counts every time. Example: goal "search tools" against
    /// catalog.search_tools scores 10 from keywords, 6 from id tokens and 1 from "tools" in the
    /// description, for 17.
    /// </summary>
    private static int Score(ToolDescriptor tool, IReadOnlyCollection<string> goalTokens)
    {
        int score = 0;
        foreach (var kw in tool.Keywords)
        {
            if (goalTokens.Contains(kw.ToLowerInvariant()))
                score += 5;
        }

        // Dots and underscores split ids, so catalog.search_tools gives catalog, search and tools.
        foreach (var token in Tokenize(tool.ToolId))
            if (goalTokens.Contains(token))
                score += 3;

        foreach (var token in Tokenize(tool.Description))
            if (goalTokens.Contains(token))
                score += 1;

        return score;
    }

    private static HashSet<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            // Letters and digits are lowercased; any other character ends a token, and tokens
            // under two characters are dropped: "a-b2 x" yields only "b2".
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
            else if (sb.Length > 0)
            {
                if (sb.Length >= 2)
                    tokens.Add(sb.ToString());
                sb.Clear();
            }
        }
        // Flushes the final token, which has no trailing separator.
        if (sb.Length >= 2)
            tokens.Add(sb.ToString());

        return tokens;
    }
}
