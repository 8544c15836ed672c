using System.Linq;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// The structure of a vibe-coded app — a pack of entities, each with fields, a default
/// form layout, and saved list views. Everything the UI, the SQL layer, and the agent
/// tools need to know about an app lives here. Records are stored in SQLite (one database
/// per app); this schema says how to interpret them.
/// </summary>
public sealed class VibeAppSchema
{
    public string EntityId { get; set; } = string.Empty;

    public string EntityName { get; set; } = "Item";

    public string EntityNamePlural { get; set; } = "Items";

    public List<VibeField> Fields { get; set; } = [];

    public List<VibeView> Views { get; set; } = [];

    /// <summary>
    /// Per-record guard conditions — structural/plausibility bounds on individual
    /// fields ("startDate must be before endDate", "dueDate must be after startDate").
    /// Defaults to an empty list.
    /// </summary>
    public List<VibeRecordRule> RecordRules { get; set; } = [];

    /// <summary>
    /// Composite-unique guard sets, each an ordered list of names. Empty when none are defined.
    /// </summary>
    public List<List<string>> CompositeUniqueSets { get; set; } = [];

    /// <summary>
    /// Automations — the WHEN &lt;conditions&gt; DO &lt;actions&gt; rules
    /// (see <see cref="VibeAutomationRule"/>). Defaults to an empty list.
    /// </summary>
    public List<VibeAutomationRule> Automations { get; set; } = [];

    /// <summary>
    /// A field flagged as the title (falls back to the first non-computed field).
    /// </summary>
    public string? TitleField { get; set; }

    /// <summary>Optional explicit form-layout recipe (include / width / section per
    /// field, in order). Reconciled with the live field set on read, so fields added or
    /// deleted later never leave the form broken. Null for apps that predate the recipe
    /// and simply haven't had one applied — those use the default "every field " layout.</summary>
    public VibeFormLayout? FormLayout { get; set; }

    /// <summary>True when this schema has no entity id.</summary>
    [JsonIgnore]
    public bool IsPrimary => string.IsNullOrEmpty(EntityId);

    /// <summary>The field used to title a record in lists, relationships, and pickers.</summary>
    public string ResolveTitleField()
    {
        // An explicit TitleField only wins when it names an existing field exactly
        // (case-sensitive, unlike Field()). A stale or renamed value falls through to the checks
        // below.
        if (!string.IsNullOrWhiteSpace(TitleField)
            && Fields.Any(f => f.Name == TitleField))
            return TitleField!;

        // The IsTitle flag is ignored on computed fields, so a computed field can only title a
        // record through the explicit TitleField.
        var declared = Fields.FirstOrDefault(f => f.IsTitle && !f.IsComputed);
        if (declared is not null) return declared.Name;

        var firstText = Fields.FirstOrDefault(f => f.Type == VibeFieldType.Text);
        if (firstText is not null) return firstText.Name;

        // Last resort is the first stored field, then any field at all. A schema with no fields
        // returns null despite the non-nullable return type.
        var firstStored = Fields.FirstOrDefault(f => !f.IsComputed) ?? Fields.FirstOrDefault();
        return firstStored?.Name!;
    }

    /// <summary>
    /// Names are matched case-insensitively, so "Status" and "status" are the same field and the
    /// first one declared wins.
    /// </summary>
    public VibeField? Field(string name) =>
        Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    public VibeField? FieldById(string id) =>
        Fields.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The fields the form actually shows, in display order, with each one's
    /// width and section resolved from <see cref="FormLayout"/> (reconciled, so it
    /// always reflects the current field set).</summary>
    public IReadOnlyList<(VibeField Field, VibeFieldWidth Width, string? Section)> ResolveFormFields()
    {
        // Reconcile runs on every call, including when FormLayout is null. The result is not
        // cached, so field edits show up at once.
        var layout = VibeFormLayout.Reconcile(FormLayout, this);
        var result = new List<(VibeField, VibeFieldWidth, string?)>();
        foreach (var item in layout.Items)
        {
            var f = FieldById(item.FieldId);
            // Layout items whose field id no longer resolves are dropped here, as are fields with
            // ShowInForm off. The layout's order is kept.
            if (f is not null && f.ShowInForm) result.Add((f, item.Width, item.Section));
        }
        return result;
    }
}
