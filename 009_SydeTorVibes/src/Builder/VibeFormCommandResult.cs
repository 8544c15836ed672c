namespace SydeTor.Vibes.Builder;

/// <summary>
/// What a form command was turned into: the operations on the schema, or none with a message
/// saying why.
/// </summary>
public sealed class VibeFormCommandResult
{
    public List<VibeFormOp> Ops { get; set; } = [];

    public string? Message { get; set; }
}

/// <summary>One operation on a schema's fields: its kind, the field, and the new value where the kind takes one.</summary>
public sealed record VibeFormOp(VibeFormOpKind Kind, string Field, string? Value = null);
