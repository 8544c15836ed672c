using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// The first-run key gate. On phones and tablets Vibes needs a cloud model, so the shell sends the
/// user to /setup until a provider with an API key is saved; desktops can use local models and are
/// never gated.
/// </summary>
public static class VibesApiKeyGate
{
    public static bool IsMobilePlatform => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>True when an enabled provider has a saved API key.</summary>
    public static async Task<bool> HasUsableKeyAsync(ILlmSettingsProvider settings)
        => (await settings.GetAllProviderSettingsAsync().ConfigureAwait(false))
            .Any(p => !p.IsLocalProvider && !string.IsNullOrWhiteSpace(p.ApiKey));

    /// <summary>
    /// Saves the provider with its key and model, enabled, keeping what was stored for it before.
    /// Throws when the settings refuse the save.
    /// </summary>
    public static async Task ConnectCloudProviderAsync(ILlmSettingsProvider settings, string provider, string model, string apiKey)
    {
        var stored = await settings.GetProviderSettingsAsync(provider).ConfigureAwait(false) ?? new LlmProviderSettings { ProviderName = provider };
        stored.ApiKey = apiKey;
        stored.DefaultModel = model;
        stored.IsEnabled = true;
        stored.IsLocalProvider = false;
        var result = await settings.SaveProviderAsync(stored).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? $"The {provider} settings could not be saved.");
    }
}
