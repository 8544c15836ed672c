namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Credentials and configuration for calling the public CRM API.
/// CRM Vibes should read from this instead of asking users to configure a
/// second client.
/// </summary>
public interface IVibeCrmConnection
{
    /// <summary>Whether both the public API base and API key are available.</summary>
    bool IsConfigured { get; }

    /// <summary>Public API base such as <c>https://host/api/public/v1</c>.</summary>
    string? BaseUrl { get; }

    /// <summary>Returns the CRM widget API key, when one is configured.</summary>
    Task<string?> GetApiKeyAsync(CancellationToken ct = default);
}
