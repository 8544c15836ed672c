namespace SydeTor.Vibes.Models;

/// <summary>
/// One placement in a <see cref="VibeFormLayout"/>: a field, how wide it spans within
/// its row, and an optional section heading it sits under.
/// </summary>
public sealed class VibeFormItem
{
    /// <summary>
    /// This is looked up with FieldById (case-insensitive). An id that matches no current field is
    /// skipped when the form is built.
    /// </summary>
    public string FieldId { get; set; } = string.Empty;

    public VibeFieldWidth Width { get; set; }

    /// <summary>Optional group heading above this item — consecutive items sharing the
    /// same non-empty section are grouped under one heading. Null/empty means
    /// ungrouped.</summary>
    public string? Section { get; set; }
}
