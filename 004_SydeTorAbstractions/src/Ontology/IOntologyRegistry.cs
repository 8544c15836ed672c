/*
 * Lists or fetches type schemas, each optionally narrowed by scope; GetTypeAsync may return null,
 * so a lookup by type id can come back empty.
 */
namespace SydeTor.Abstractions.Ontology;

/// <summary>Descriptive metadata only; no execution, scheduling, or routing.</summary>
public interface IOntologyRegistry
{
    Task<IReadOnlyList<ObjectTypeSchema>> ListTypesAsync(
        string? scope = null,
        CancellationToken ct = default);

    Task<ObjectTypeSchema?> GetTypeAsync(
        string typeId,
        string? scope = null,
        CancellationToken ct = default);
}
