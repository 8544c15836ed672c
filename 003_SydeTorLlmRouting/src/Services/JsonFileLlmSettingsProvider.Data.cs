using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public partial class JsonFileLlmSettingsProvider
{
    /// <summary>
    /// The settings file's root. Missing lists deserialize as empty, so a file written with only
    /// one of them still loads.
    /// </summary>
    private sealed class SettingsFile
    {
        public List<LlmProviderSettings> Providers { get; set; } = [];
        public List<LlmFunctionPreference> Preferences { get; set; } = [];
    }
}
