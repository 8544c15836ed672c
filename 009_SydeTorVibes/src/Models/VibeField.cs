using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// One field (column) on a vibe-coded entity, user-defined and typed. <see cref="Name"/> is
/// the SQL column name; <see cref="Label"/> is what users see.
/// </summary>
public sealed class VibeField
{
    /// <summary>
    /// Form layout items point at fields by this id, so it must stay fixed once saved.
    /// Deserialization overwrites the freshly generated value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>
    /// Field() matches this case-insensitively, so names that differ only by case collide.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Type decides SqlType. Number and Currency map to REAL, Integer, Boolean and Rating to
    /// INTEGER, and every other type to TEXT. Computed fields get no column.
    /// </summary>
    public VibeFieldType Type { get; set; }

    public bool Required { get; set; }

    public string? Placeholder { get; set; }

    public string? Help { get; set; }

    public string? DefaultValue { get; set; }

    /// <summary>Options for <see cref="VibeFieldType.Select"/>, as chip labels.</summary>
    public List<string> Options { get; set; } = [];

    public bool ShowInList { get; set; } = true;

    /// <summary>
    /// When this is false, the field is dropped by ResolveFormFields even if the layout lists it.
    /// </summary>
    public bool ShowInForm { get; set; } = true;

    /// <summary>True for the single field used to title a record in lists/relationships.</summary>
    public bool IsTitle { get; set; }

    /// <summary>For <see cref="VibeFieldType.Reference"/>: the target entity's id.</summary>
    public string? ReferenceEntityId { get; set; }

    /// <summary>
    /// For <see cref="VibeFieldType.Reference"/>: true when the owner record can point at
    /// several target records instead of exactly one. False keeps the single-target
    /// behaviour.
    /// </summary>
    public bool ReferenceMulti { get; set; }

    /// <summary>What happens to this reference when the record it points at is deleted
    /// (see <see cref="VibeDeletePolicy"/>).</summary>
    public VibeDeletePolicy OnDelete { get; set; }

    /// <summary>
    /// If this reference targets an external app's entity, the name of that source.
    /// Null for a local reference.
    /// </summary>
    public string? ExternalSource { get; set; }

    /// <summary>The target entity's key in the external source. Only meaningful together
    /// with <see cref="ExternalSource"/>.</summary>
    public string? ExternalEntityKey { get; set; }

    /// <summary>
    /// The field counts as external only when Type is Reference and both ExternalSource and
    /// ExternalEntityKey are non-blank. If either is missing, it is treated as a local reference.
    /// </summary>
    [JsonIgnore]
    public bool IsExternalReference =>
        Type == VibeFieldType.Reference
        && !string.IsNullOrWhiteSpace(ExternalSource)
        && !string.IsNullOrWhiteSpace(ExternalEntityKey);

    /// <summary>For <see cref="VibeFieldType.Computed"/> fields: how the value is built.</summary>
    public VibeComputeSpec? Compute { get; set; }

    /// <summary>For <see cref="VibeFieldType.AutoNumber"/>: optional literal prefix (e.g.
    /// <c>RES-</c>); the numeric part stays sequential per entity.</summary>
    public string? AutoNumberPrefix { get; set; }

    /// <summary>Zero-pad width for <see cref="VibeFieldType.AutoNumber"/> values.</summary>
    public int AutoNumberPadding { get; set; } = 4;

    /// <summary>
    /// This and the other JsonIgnore flags are derived from Type and other members on every read
    /// and are never saved.
    /// </summary>
    [JsonIgnore]
    public bool IsAutoNumber => Type == VibeFieldType.AutoNumber;

    /// <summary>
    /// Short display label shown as this field's column heading instead of the raw
    /// column name. Null means not set — callers fall back to the raw <see cref="Name"/>.
    /// </summary>
    public string? DisplayCode { get; set; }

    /// <summary>Text/Email/Url/Phone: reject duplicate stored values in the same entity.</summary>
    public bool Unique { get; set; }

    /// <summary>Number/Integer/Currency/Rating: inclusive lower bound on save, when set.</summary>
    public double? Min { get; set; }

    /// <summary>Number/Integer/Currency/Rating: inclusive upper bound on save, when set.</summary>
    public double? Max { get; set; }

    /// <summary>Text (and other text-backed) fields: regular expression the full value must
    /// match on save, when set.</summary>
    public string? Pattern { get; set; }

    /// <summary>Human-readable message reported when <see cref="Pattern"/> rejects a save.</summary>
    public string? PatternMessage { get; set; }

    /// <summary>
    /// True when any value constraint (<see cref="Min"/>, <see cref="Max"/> or
    /// <see cref="Pattern"/>) is declared.
    /// </summary>
    [JsonIgnore]
    public bool HasValueConstraints => Min.HasValue || Max.HasValue || !string.IsNullOrWhiteSpace(Pattern);

    /// <summary>
    /// Workflow metadata (ordered states) for a <see cref="VibeFieldType.Select"/> field.
    /// Null for ordinary fields.
    /// </summary>
    public VibeWorkflowSpec? Workflow { get; set; }

    /// <summary>True for a select field whose <see cref="Workflow"/> declares at least
    /// one state.</summary>
    [JsonIgnore]
    public bool IsWorkflow => Type == VibeFieldType.Select && Workflow is { States.Count: > 0 };

    /// <summary>True when this field has no database column of its own (computed from other
    /// fields or child records instead).</summary>
    [JsonIgnore]
    public bool IsComputed => Type == VibeFieldType.Computed;

    /// <summary>True for every field that is not computed.</summary>
    [JsonIgnore]
    public bool IsStored => Type != VibeFieldType.Computed;

    /// <summary>SQLite column affinity for this field's type.</summary>
    [JsonIgnore]
    public string SqlType => Type switch
    {
        VibeFieldType.Number or VibeFieldType.Currency => "REAL",
        VibeFieldType.Integer or VibeFieldType.Boolean or VibeFieldType.Rating => "INTEGER",
        _ => "TEXT",
    };
}
