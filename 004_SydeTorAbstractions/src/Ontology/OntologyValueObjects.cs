/*
 * Immutable records describe an object type's fields, its links to other types and an optional
 * status lifecycle, plus a link instance that points at an ObjectRef. Only the lifecycle record
 * holds logic: it checks a status move against its transition table.
 */
namespace SydeTor.Abstractions.Ontology;

public sealed record ObjectFieldSchema(
    string Name,
    string Type,
    string Label,
    bool Required = false,
    bool ReadOnly = false,
    IReadOnlyList<string>? EnumValues = null,
    string? TargetTypeId = null);

public sealed record ObjectLinkSchema(
    string Name,
    string TargetTypeId,
    string Label,
    bool Many = false);

public sealed record ObjectLifecycleSchema(
    string StatusField,
    IReadOnlyList<string> States,
    IReadOnlyDictionary<string, IReadOnlyList<string>> AllowedTransitions)
{
    public bool CanTransition(string fromState, string toState)
    {
        // A null, empty or whitespace state on either side always rejects the move.
        if (string.IsNullOrWhiteSpace(fromState) || string.IsNullOrWhiteSpace(toState))
        {
            return false;
        }

        // Staying in the same state is always allowed, even when that state appears in neither
        // States nor AllowedTransitions.
        if (string.Equals(fromState, toState, StringComparison.Ordinal))
        {
            return true;
        }

        // fromState is looked up with the dictionary's own key comparer, but the target match is
        // case-sensitive ordinal. For example, if the list holds "Closed", a move to "closed"
        // fails.
        return AllowedTransitions.TryGetValue(fromState, out var allowed) &&
               allowed.Contains(toState, StringComparer.Ordinal);
    }
}

public sealed record ObjectTypeSchema(
    string TypeId,
    string Label,
    IReadOnlyList<ObjectFieldSchema> Fields,
    ObjectLifecycleSchema? Lifecycle = null,
    IReadOnlyList<ObjectLinkSchema>? Links = null);

public sealed record ObjectLinkInstance(
    string LinkName,
    ObjectRef Target,
    string? DisplayName = null);
