using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// The per-batch duplicate guard for import and set writes: an auto number's value must be unique among the writes of a batch that
/// carry their own value. The guard tracks those writes' values and rejects a write whose value is already taken. Shared by the data stores.
/// </summary>
public static class VibeBatchAutoNumbers
{
    /// <summary>A fresh assigned-value set per auto-number field of the app — empty sets, so nothing reads as assigned unless remembered.</summary>
    public static Dictionary<string, HashSet<string>> NewAssignedSet(VibeAppSchema entity)
    {
        return entity.Fields
            .Where(f => f.Type == VibeFieldType.AutoNumber)
            .ToDictionary(f => f.Name, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The rejection message when a write whose auto-number field already carries a value (<see cref="VibeAutoNumber.NeedsValue"/> is false)
    /// holds a value already taken by a write this batch (first writer wins), or null.
    /// </summary>
    public static string? ConflictWithAssigned(VibeAppSchema entity, VibeRecord record, Dictionary<string, HashSet<string>> assigned)
    {
        foreach (VibeField field in entity.Fields.Where(f => f.Type == VibeFieldType.AutoNumber && !VibeAutoNumber.NeedsValue(f, record)))
        {
            string value = record.Values[field.Name].ToString()!.Trim();
            if (assigned.TryGetValue(field.Name, out HashSet<string>? taken) && taken.Contains(value))
            {
                return $"{field.Label} must be unique — “{value}” is already used.";
            }
        }
        return null;
    }

    /// <summary>
    /// Remembers a successful write: the non-blank values of its given auto-number fields. A blank write claims nothing.
    /// </summary>
    public static void Remember(IEnumerable<VibeField> assignedFields, VibeRecord saved, Dictionary<string, HashSet<string>> assigned)
    {
        foreach (VibeField auto in assignedFields)
        {
            if (saved.Values.TryGetValue(auto.Name, out object? value)
                && value?.ToString() is { Length: > 0 } text
                && assigned.TryGetValue(auto.Name, out HashSet<string>? set))
            {
                set.Add(text.Trim());
            }
        }
    }
}
