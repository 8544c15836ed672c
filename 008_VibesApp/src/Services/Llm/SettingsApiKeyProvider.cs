using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace Vibes.App.Services.Llm;

/// <summary>
/// Hands the routing part the API keys the user saved with each provider's settings (Settings and
/// setup pages), so keys live in one place.
/// </summary>
public sealed class SettingsApiKeyProvider : ILlmApiKeyProvider
{
    private readonly ILlmSettingsProvider _settings;

    public SettingsApiKeyProvider(ILlmSettingsProvider settings)
    {
        _settings = settings;
    }

    public async Task<string?> GetApiKeyAsync(string providerName)
        => (await _settings.GetProviderSettingsAsync(providerName).ConfigureAwait(false))?.ApiKey;

    public async Task<bool> HasApiKeyAsync(string providerName)
        => !string.IsNullOrWhiteSpace(await GetApiKeyAsync(providerName).ConfigureAwait(false));
}
