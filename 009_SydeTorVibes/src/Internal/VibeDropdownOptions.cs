using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>The option list of a dropdown (<see cref="VibeFieldType.Select"/> / <see cref="VibeFieldType.MultiSelect"/>) field.</summary>
public static class VibeDropdownOptions
{
    /// <summary>The options trimmed, without blanks and without repeats (ignoring case), in their order.</summary>
    public static List<string> Normalize(IEnumerable<string?> options)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return options
            .Select(o => o?.Trim() ?? string.Empty)
            .Where(o => o.Length > 0 && seen.Add(o))
            .ToList();
    }

    /// <summary>Gives the field these options; a default value that is no longer an option is cleared.</summary>
    public static void Apply(VibeField field, IReadOnlyList<string> options)
    {
        field.Options = [.. options];
        if (field.DefaultValue is { } value && !field.Options.Contains(value, StringComparer.OrdinalIgnoreCase))
            field.DefaultValue = null;
    }

    /// <summary>A dropdown always carries at least one option.</summary>
    public static void EnsureDefaults(VibeField field)
    {
        if (Normalize(field.Options).Count == 0)
            field.Options = ["Option 1"];
    }
}
