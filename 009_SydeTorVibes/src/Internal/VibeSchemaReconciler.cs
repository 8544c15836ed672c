/*
 * Keeps field Ids unique and stable across schema edits, changing the fields in place.
 * CarryOverIds gives each updated field the Id of a matching existing field, first by Id and then
 * by name. Each existing field is claimed at most once, and a field with no match gets a new GUID.
 * EnsureIds then replaces any blank Id or any Id that repeats ignoring case.
 */
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

public static class VibeSchemaReconciler
{
    public static void EnsureIds(VibeAppSchema schema)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in schema.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Id) || !used.Add(field.Id))
            {
                // The first field holding an Id keeps it, and later blank or repeated ones get a
                // fresh GUID.
                field.Id = Guid.NewGuid().ToString("n");
                used.Add(field.Id);
            }
        }
    }

    public static void CarryOverIds(VibeAppSchema existing, VibeAppSchema updated)
    {
        // ToDictionary throws on null Ids or on Ids that repeat ignoring case, so existing needs
        // unique Ids first.
        var existingById = existing.Fields.ToDictionary(
            f => f.Id,
            f => f,
            StringComparer.OrdinalIgnoreCase);

        var existingByName = new Dictionary<string, VibeField>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in existing.Fields)
        {
            // Last one wins when two fields share a name.
            existingByName[f.Name] = f;
        }

        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in updated.Fields)
        {
            VibeField? match = null;
            // When two updated fields carry the same old Id, the second one falls back to a name
            // match or gets a new GUID.
            if (!string.IsNullOrWhiteSpace(field.Id) && existingById.TryGetValue(field.Id, out var byId) && claimed.Add(byId.Id))
            {
                match = byId;
            }
            else if (existingByName.TryGetValue(field.Name, out var byName) && claimed.Add(byName.Id))
            {
                match = byName;
            }

            field.Id = match?.Id ?? Guid.NewGuid().ToString("n");
        }

        EnsureIds(updated);
    }
}
