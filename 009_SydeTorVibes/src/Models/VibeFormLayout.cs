namespace SydeTor.Vibes.Models;

/// <summary>
/// An explicit form-layout recipe: which fields the form shows, in order, with each one's width
/// and section (see <see cref="VibeFormItem"/>).
/// </summary>
public sealed class VibeFormLayout
{
    public List<VibeFormItem> Items { get; set; } = [];

    /// <summary>
    /// The layout matched to the live field set of <paramref name="schema"/>: items whose field no
    /// longer exists, and repeats of a field, are dropped; fields the layout does not place yet are
    /// added at the end at full width. A null layout gives the default one, every field in order.
    /// </summary>
    public static VibeFormLayout Reconcile(VibeFormLayout? layout, VibeAppSchema schema)
    {
        var result = new VibeFormLayout();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in layout?.Items ?? [])
        {
            if (item is null) continue;
            var field = schema.FieldById(item.FieldId);
            if (field is not null && placed.Add(field.Id)) result.Items.Add(item);
        }
        foreach (var field in schema.Fields)
        {
            if (placed.Add(field.Id)) result.Items.Add(new VibeFormItem { FieldId = field.Id, Width = VibeFieldWidth.Full });
        }
        return result;
    }
}
