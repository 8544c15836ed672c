using System.Text.Json;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Packaging;

/// <summary>The JSON form of a <see cref="VibePackage"/> (a <c>.vibe</c> file): the app definition and its exported records.</summary>
public static class VibePackager
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string ToJson(VibePackage package) => JsonSerializer.Serialize(package, Json);

    /// <summary>Reads a package; throws <see cref="VibePackageFormatException"/> when the text is no JSON or holds no app.</summary>
    public static VibePackage FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new VibePackageFormatException("The package is empty.");
        VibePackage? package;
        try
        {
            package = JsonSerializer.Deserialize<VibePackage>(json, Json);
        }
        catch (JsonException ex)
        {
            throw new VibePackageFormatException("The package isn't valid JSON.", ex);
        }
        if (package?.App is null || (string.IsNullOrWhiteSpace(package.App.Name) && package.App.Schema is not { Fields.Count: > 0 }))
        {
            throw new VibePackageFormatException("The package holds no Vibes app.");
        }
        package.Records ??= [];
        return package;
    }
}
