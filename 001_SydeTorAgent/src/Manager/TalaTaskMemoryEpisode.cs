namespace SydeTor.Agent.Manager;

/// <summary>
/// A tala_task result translated into memory ingest inputs: source id,
/// title, fact text, tags, observation time, and the graph shape the
/// producing agent declared.
/// </summary>
/// <param name="SourceId">Stable source id of the episode.</param>
/// <param name="Title">Short human-readable summary of the result or fault.</param>
/// <param name="FactText">Rendered fact text.</param>
/// <param name="Tags">Tags attached to the episode.</param>
/// <param name="ObservedAtUtc">Observation time.</param>
/// <param name="Entities">Graph nodes to be tied to this episode.</param>
/// <param name="Relations">Graph edges to be tied to this episode.</param>
public sealed record TalaTaskMemoryEpisode(
    string SourceId,
    string Title,
    string FactText,
    IReadOnlyList<string> Tags,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<TalaTaskEntityDraft> Entities,
    IReadOnlyList<TalaTaskRelationDraft> Relations);

/// <summary>
/// A graph node declared by a tala_task result, awaiting resolution against
/// or creation in the graph.
/// </summary>
/// <param name="Name">Entity name as the emitting agent wrote it.</param>
/// <param name="Type">Entity type.</param>
/// <param name="Description">Optional entity description.</param>
public sealed record TalaTaskEntityDraft(string Name, string Type, string? Description = null);

/// <summary>
/// A graph edge declared by a tala_task result, awaiting resolution against
/// the graph.
/// </summary>
/// <param name="SubjectName">Subject entity name as the emitting agent wrote it.</param>
/// <param name="Predicate">Relation kind.</param>
/// <param name="ObjectName">Object entity name as the emitting agent wrote it.</param>
public sealed record TalaTaskRelationDraft(string SubjectName, string Predicate, string ObjectName);
