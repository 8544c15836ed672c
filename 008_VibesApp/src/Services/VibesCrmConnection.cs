/*
 * Reads the CRM connection settings: the base URL from preferences and the API key from secure
 * storage. It reports configured only when both are non-blank, and storage errors yield null or
 * false instead of throwing.
 */
using SydeTor.Vibes.Abstractions;

namespace Vibes.App.Services;

public sealed class VibesCrmConnection : IVibeCrmConnection
{
    public const string BaseUrlKey = "vibes.crm.base_url";
    public const string ApiKeyKey = "vibes.crm.api_key";

    public string BaseUrl => Preferences.Default.Get(BaseUrlKey, string.Empty) ?? string.Empty;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && HasApiKey();

    public async Task<string?> GetApiKeyAsync(CancellationToken ct = default)
    {
        try
        {
            return await SecureStorage.Default.GetAsync(ApiKeyKey).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static bool HasApiKey()
    {
        try
        {
            // Waits on the async read so that the synchronous IsConfigured property can use it.
            return !string.IsNullOrWhiteSpace(SecureStorage.Default.GetAsync(ApiKeyKey).GetAwaiter().GetResult());
        }
        catch
        {
            return false;
        }
    }
}
