/*
 * Keeps routing audit entries in a list loaded once in the constructor, and rewrites the whole
 * list to a JSON file after each append. AppendAsync and QueryAsync take the same lock, so an
 * append and a query never interleave on the list.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// File-backed routing decision trail for the host (VibesDataPaths.RoutingAuditPath). Entries are
/// only appended; queries return the newest first.
/// </summary>
public sealed class JsonLlmRoutingAuditStore : ILlmRoutingAuditStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly List<LlmRoutingAuditEntry> _entries;
    private readonly object _lock = new();

    public JsonLlmRoutingAuditStore(VibesDataPaths paths)
    {
        _path = paths.RoutingAuditPath;
        _entries = Load(_path);
    }

    /// <summary>
    /// Any read or parse failure, or a file holding JSON null, starts an empty trail, and the next
    /// append overwrites that file.
    /// </summary>
    private static List<LlmRoutingAuditEntry> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<LlmRoutingAuditEntry>>(File.ReadAllText(path)) ?? [];
        }
        catch { /* start empty */ }
        return [];
    }

    public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default)
    {
        lock (_lock)
        {
            _entries.Add(entry);
            // The full list is serialized on every append, so write cost grows with the number of
            // entries.
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, JsonOptions));
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Each filter ignores case. Results are sorted newest first before Limit applies, so a
            // Limit of 5 gives the five latest matches and a Limit of 0 gives none. ToList runs
            // inside the lock, so the caller gets its own list.
            IReadOnlyList<LlmRoutingAuditEntry> result = _entries
                .Where(e => Matches(query.AuditId, e.AuditId)
                    && Matches(query.CorrelationId, e.CorrelationId)
                    && Matches(query.SessionId, e.SessionId)
                    && Matches(query.TurnId, e.TurnId)
                    && Matches(query.FunctionType, e.FunctionType)
                    && Matches(query.EventKind, e.EventKind)
                    && (query.FunctionTypes is null
                        || query.FunctionTypes.Contains(e.FunctionType, StringComparer.OrdinalIgnoreCase)))
                .OrderByDescending(e => e.OccurredAtUtc)
                .Take(query.Limit)
                .ToList();
            return Task.FromResult(result);
        }
    }

    /// <summary>A filter left null matches every entry.</summary>
    private static bool Matches(string? filter, string? value)
        => filter is null || string.Equals(filter, value, StringComparison.OrdinalIgnoreCase);
}
