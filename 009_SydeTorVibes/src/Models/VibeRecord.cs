namespace SydeTor.Vibes.Models;

/// <summary>
/// One record of a vibe-coded entity: its id, the entity it belongs to, and its field values keyed
/// by field name (see <see cref="VibeField.Name"/>). Values hold the canonical CLR shapes that
/// <see cref="Internal.VibeValueCoercion"/> produces.
/// </summary>
public sealed class VibeRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>The entity this record belongs to; null or empty for the primary entity.</summary>
    public string? EntityId { get; set; }

    public Dictionary<string, object?> Values { get; set; } = [];

    /// <summary>The value of <paramref name="field"/>; null when the record holds none.</summary>
    public object? this[string field] => Values.TryGetValue(field, out var value) ? value : null;
}

/// <summary>One error of a record validation: the field it belongs to (null for the whole record) and its message.</summary>
public sealed record VibeValidationError(string? Field, string Message);

/// <summary>The outcome of validating a record against its schema: valid when no error was added.</summary>
public sealed class VibeValidationResult
{
    public List<VibeValidationError> Errors { get; } = [];

    public bool IsValid => Errors.Count == 0;

    public void Add(string? field, string message) => Errors.Add(new VibeValidationError(field, message));
}

/// <summary>One row of a record's history: its creation, or one field's change from an old to a new display value.</summary>
public sealed class VibeRecordHistoryEntry
{
    public VibeHistoryKind Kind { get; set; }

    public DateTime Utc { get; set; } = DateTime.UtcNow;

    /// <summary>Who made the change, one of <see cref="VibeHistoryActors"/>.</summary>
    public string Actor { get; set; } = VibeHistoryActors.User;

    public string? FieldName { get; set; }

    public string? FieldLabel { get; set; }

    public string? OldDisplay { get; set; }

    public string? NewDisplay { get; set; }
}
