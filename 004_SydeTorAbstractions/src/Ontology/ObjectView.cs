using System.Text.Json;

namespace SydeTor.Abstractions.Ontology;

/// <summary>
/// A fetched object: the resolved identity plus the connector's field bag
/// (stable <see cref="OntologyPropertyDefinition.SourceField"/> names,
/// JSON-serialized values — project with the type's property map, hide
/// sensitive ones). Persisted and editable, so consumers render it off a
/// cached object WITHOUT a connector (see <see cref="ObjectStore"/> for the
/// durability contract); <see cref="FetchedAtUtc"/> is the provenance the
/// platform's cached-read path surfaces.
/// </summary>
public sealed record ObjectView(
    ObjectRef Ref,
    string DisplayName,
    string State,
    IReadOnlyDictionary<string, JsonElement> Fields,
    IReadOnlyList<ObjectLinkInstance> Links,
    IReadOnlyList<ObjectSourceRef> Sources,
    DateTimeOffset? FetchedAtUtc = null);
