/*
 * Holds tool descriptors in a concurrent dictionary keyed by tool id and answers owner lookups,
 * list snapshots and ranked searches. Owner filters compare ids case-insensitively. Search breaks
 * the goal into tokens, scores each tool by overlap with its keywords, id and description, and
 * returns the highest scores first, cheaper cost winning ties.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Abstractions;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// In-memory capability catalog keyed by tool id. Thread-safe. Search does a
/// simple token overlap on <see cref="ToolDescriptor.Keywords"/>, the tool id and
/// the description, preferring cheaper tools on a tie.
/// </summary>
public sealed class InMemoryCapabilityCatalog : ICapabilityCatalog
{
    private readonly ConcurrentDictionary<string, ToolDescriptor> _tools = new();

    public void Register(ToolDescriptor tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // The indexer overwrites any existing entry, so registering the same id again replaces the
        // earlier descriptor.
        _tools[tool.ToolId] = tool;
    }

    public bool Unregister(string toolId)
    {
        // A null or empty id returns false without touching the dictionary.
        return !string.IsNullOrEmpty(toolId) && _tools.TryRemove(toolId, out _);
    }

    public ToolDescriptor? Get(string toolId)
    {
        return _tools.TryGetValue(toolId, out var t) ? t : null;
    }

    public IReadOnlyList<ToolDescriptor> GetForAgent(string ownerAgentId)
    {
        return _tools.Values
            .Where(t => string.Equals(t.OwnerAgentId, ownerAgentId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public IReadOnlyList<ToolDescriptor> All() => _tools.Values.ToList();

    public IReadOnlyList<ToolDescriptor> Search(string goal, string? ownerAgentId = null, int topK = 10)
    {
        IEnumerable<ToolDescriptor> candidates = _tools.Values;
        // Null means every owner; an empty string still filters, matching only tools whose owner
        // id is empty.
        if (ownerAgentId is not null)
        {
            candidates = candidates.Where(t => string.Equals(t.OwnerAgentId, ownerAgentId, StringComparison.OrdinalIgnoreCase));
        }

        if (string.IsNullOrWhiteSpace(goal))
        {
            return candidates.Take(topK).ToList();
        }

        var goalTokens = Tokenize(goal);
        // A goal such as "a ." has only one-character runs, so it yields no tokens and falls back
        // to the unranked first topK.
        if (goalTokens.Count == 0)
        {
            return candidates.Take(topK).ToList();
        }

        // Zero-score tools are dropped, e.g. goal "parse json" against keyword "json" and id
        // "json-parser" scores 5 + 3 = 8.
        return candidates
            .Select(t => new { Tool = t, Score = Score(t, goalTokens) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => (int)x.Tool.Cost) // on tie, prefer cheaper
            .Take(topK)
            .Select(x => x.Tool)
            .ToList();
    }

    private static int Score(ToolDescriptor tool, IReadOnlyCollection<string> goalTokens)
    {
        int score = 0;
        foreach (var k in tool.Keywords)
        {
            // Keywords are only lowercased, not split, so a keyword containing a space or hyphen
            // can never match a goal token.
            if (goalTokens.Contains(k.ToLowerInvariant()))
            {
                score += 5; // explicit keyword hit
            }
        }
        // Tokenize returns a set, so a token repeated in the id or description counts once.
        foreach (var t in Tokenize(tool.ToolId))
        {
            if (goalTokens.Contains(t))
            {
                score += 3;
            }
        }
        foreach (var t in Tokenize(tool.Description))
        {
            if (goalTokens.Contains(t))
            {
                score += 1;
            }
        }
        return score;
    }

    private static HashSet<string> Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new HashSet<string>();
        }
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
            else if (sb.Length > 0)
            {
                // Runs shorter than two characters are discarded, e.g. "a-b-cd" yields only "cd".
                if (sb.Length >= 2)
                {
                    set.Add(sb.ToString());
                }

                sb.Clear();
            }
        }
        // The loop only emits on a separator, so the final run is flushed here.
        if (sb.Length >= 2)
        {
            set.Add(sb.ToString());
        }
        return set;
    }
}
