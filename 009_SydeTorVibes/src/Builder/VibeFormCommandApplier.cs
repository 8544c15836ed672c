/*
 * Applies interpreted form ops to a schema in list order, changing its Fields and FormLayout in
 * place and returning one note per op. Each op looks up its field by name or label at the moment
 * it runs, so a rename earlier in the list changes which label a later op has to use. Adding and
 * removing fields touch only Fields. The layout is therefore reconciled once more after the last
 * op so it matches the final field list.
 */
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>
/// Applies the operations of an interpreted form command (<see cref="VibeFormCommandResult"/>) to a
/// schema and says, one sentence per operation, what it did or why it could not.
/// </summary>
public static class VibeFormCommandApplier
{
    public static IReadOnlyList<string> Apply(VibeAppSchema schema, IReadOnlyList<VibeFormOp> ops)
    {
        var notes = new List<string>();
        foreach (var op in ops)
            notes.Add(ApplyOne(schema, op));
        // Gives added fields a layout item and drops items of removed ones.
        schema.FormLayout = VibeFormLayout.Reconcile(schema.FormLayout, schema);
        return notes;
    }

    private static string ApplyOne(VibeAppSchema schema, VibeFormOp op)
    {
        if (op.Kind == VibeFormOpKind.AddField)
        {
            // The interpreter sends a VibeFieldType member name; null or an unknown word gives a
            // Text field.
            var type = ParseType(op.Value) ?? VibeFieldType.Text;
            var added = new VibeField { Label = op.Field.Trim(), Type = type };
            // Select and multi-select fields get default options so they never start empty.
            if (type is VibeFieldType.Select or VibeFieldType.MultiSelect) VibeDropdownOptions.EnsureDefaults(added);
            schema.Fields.Add(added);
            // Run after adding because the new field has only a label at this point.
            VibeIdentifiers.NormalizeFieldNames(schema.Fields);
            return $"Added {added.Label}.";
        }

        var field = Find(schema, op.Field);
        if (field is null) return $"There is no field called “{op.Field}”.";
        switch (op.Kind)
        {
            // A blank new label falls through to the default note.
            case VibeFormOpKind.Rename when !string.IsNullOrWhiteSpace(op.Value):
                var old = field.Label;
                field.Label = op.Value.Trim();
                return $"Renamed {old} to {field.Label}.";
            // Refuses when only one field is left, so a schema never ends up with no fields.
            case VibeFormOpKind.RemoveField when schema.Fields.Count > 1:
                schema.Fields.Remove(field);
                return $"Removed {field.Label}.";
            case VibeFormOpKind.RemoveField:
                return "The last field can't be removed.";
            case VibeFormOpKind.SetType when ParseType(op.Value) is { } type:
                field.Type = type;
                if (type is VibeFieldType.Select or VibeFieldType.MultiSelect) VibeDropdownOptions.EnsureDefaults(field);
                return $"{field.Label} is now {type}.";
            // Accepts only "true" or "false" in any case; words such as "yes" reach the default
            // note.
            case VibeFormOpKind.SetRequired when bool.TryParse(op.Value, out var required):
                field.Required = required;
                return required ? $"{field.Label} is now required." : $"{field.Label} is now optional.";
            case VibeFormOpKind.SetDisplayCode:
                // Blank clears the code, and the note then shows the field name instead.
                field.DisplayCode = string.IsNullOrWhiteSpace(op.Value) ? null : op.Value.Trim();
                return $"{field.Label} shows as {field.DisplayCode ?? field.Name}.";
            case VibeFormOpKind.SetWidth when Enum.TryParse<VibeFieldWidth>(op.Value, ignoreCase: true, out var width):
                // Reconciled first so the field has a layout item to change.
                var layout = VibeFormLayout.Reconcile(schema.FormLayout, schema);
                layout.Items.First(i => string.Equals(i.FieldId, field.Id, StringComparison.OrdinalIgnoreCase)).Width = width;
                schema.FormLayout = layout;
                return $"{field.Label} is now {width.ToString().ToLowerInvariant()} width.";
            // The target must exist and differ from the moving field. With A, B, C, moving C above
            // A removes C, leaving A, B, and inserts it at A's index 0, giving C, A, B.
            case VibeFormOpKind.Move when Find(schema, op.Value) is { } before && before != field:
                var items = VibeFormLayout.Reconcile(schema.FormLayout, schema);
                var moving = items.Items.First(i => string.Equals(i.FieldId, field.Id, StringComparison.OrdinalIgnoreCase));
                items.Items.Remove(moving);
                items.Items.Insert(items.Items.FindIndex(i => string.Equals(i.FieldId, before.Id, StringComparison.OrdinalIgnoreCase)), moving);
                schema.FormLayout = items;
                return $"Moved {field.Label} above {before.Label}.";
            // Covers unknown kinds and every guarded case above whose condition failed.
            default:
                return $"I couldn't apply “{op.Kind}” to {field.Label}.";
        }
    }

    /// <summary>A field by name or by label, ignoring case.</summary>
    private static VibeField? Find(VibeAppSchema schema, string? nameOrLabel) =>
        string.IsNullOrWhiteSpace(nameOrLabel)
            ? null
            : schema.Field(nameOrLabel.Trim())
              ?? schema.Fields.FirstOrDefault(f => string.Equals(f.Label, nameOrLabel.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Parses member names ignoring case, the form the interpreter produces with ToString.
    /// </summary>
    private static VibeFieldType? ParseType(string? value) =>
        Enum.TryParse<VibeFieldType>(value?.Trim(), ignoreCase: true, out var type) ? type : null;
}
