using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>Reads an app's <see cref="VibeAppDefinition.FunctionSettings"/>.</summary>
public static class VibeFunctionSettings
{
    /// <summary>
    /// The value of the first of <paramref name="keys"/> that the app sets to a non-blank value,
    /// keys matched ignoring case; null when none is set.
    /// </summary>
    public static string? GetString(VibeAppDefinition? app, params string[] keys)
    {
        if (app is null) return null;
        foreach (var key in keys)
        {
            var setting = app.FunctionSettings.FirstOrDefault(s =>
                string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(s.Value));
            if (setting is not null) return setting.Value;
        }
        return null;
    }
}
