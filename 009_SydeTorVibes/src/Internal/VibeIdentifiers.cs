using System.Text;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>Technical names of fields: the column a field is stored under.</summary>
public static class VibeIdentifiers
{
    /// <summary>
    /// Gives each field without a name one made from its label (<c>"Due date"</c> → <c>due_date</c>),
    /// and renames a later field whose name an earlier one already holds (ignoring case) by numbering
    /// it, so no two fields share a technical name. Names already unique are kept.
    /// </summary>
    public static void NormalizeFieldNames(IList<VibeField> fields)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            var name = string.IsNullOrWhiteSpace(field.Name) ? FromLabel(field.Label) : field.Name.Trim();
            var candidate = name;
            for (var i = 2; !taken.Add(candidate); i++) candidate = $"{name}_{i}";
            field.Name = candidate;
        }
    }

    /// <summary>Lower-case letters and digits joined by underscores; "field" when nothing is left.</summary>
    private static string FromLabel(string? label)
    {
        var builder = new StringBuilder();
        foreach (var c in (label ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) builder.Append(c);
            else if (builder.Length > 0 && builder[^1] != '_') builder.Append('_');
        }
        var name = builder.ToString().Trim('_');
        if (name.Length == 0) return "field";
        return char.IsAsciiDigit(name[0]) ? "f_" + name : name;
    }
}
