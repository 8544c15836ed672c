using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SydeTor.Vibes.Sharing;

/// <summary>The published catalog: who publishes it and the vibes it offers.</summary>
public sealed class VibeCatalogManifest
{
    public string Publisher { get; set; } = string.Empty;
    public List<VibeCatalogEntry> Entries { get; set; } = [];
}

/// <summary>One vibe in the catalog. Package is the address of its signed envelope, absolute or relative to the manifest.</summary>
public sealed class VibeCatalogEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = "✨";
    public string Package { get; set; } = string.Empty;
}

/// <summary>The manifest, or the reason it could not be read (Error may be null for a plain network failure).</summary>
public sealed record VibeCatalogFetchResult(VibeCatalogManifest? Manifest, string? Error);

/// <summary>A verified package's JSON, or why it was refused.</summary>
public sealed record VibeCatalogPackageResult(bool Ok, string? PackageJson, string? Error);

/// <summary>
/// Reads the vibe catalog and fetches its packages. A package comes as a signed envelope,
/// <c>{"package": base64 of the package JSON, "signature": base64 ECDSA P-256/SHA-256 signature of those bytes}</c>;
/// its JSON is handed out only when the signature verifies against the publisher's key.
/// </summary>
public sealed class VibeCatalogClient(HttpClient http)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<VibeCatalogFetchResult> TryFetchManifestAsync(string manifestUrl, ILogger logger, CancellationToken ct = default)
    {
        try
        {
            var manifest = await http.GetFromJsonAsync<VibeCatalogManifest>(manifestUrl, JsonOptions, ct).ConfigureAwait(false);
            return manifest is null
                ? new VibeCatalogFetchResult(null, "The catalog was empty.")
                : new VibeCatalogFetchResult(manifest, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning("Vibe catalog {Url} unreachable: {Message}", manifestUrl, ex.Message);
            return new VibeCatalogFetchResult(null, null);
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Vibe catalog {Url} is not a valid manifest: {Message}", manifestUrl, ex.Message);
            return new VibeCatalogFetchResult(null, "The catalog could not be read.");
        }
    }

    public async Task<VibeCatalogPackageResult> FetchPackageAsync(VibeCatalogEntry entry, string manifestUrl, string publisherPublicKeyPem, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(new Uri(manifestUrl), entry.Package, out var url))
            return new VibeCatalogPackageResult(false, null, "The catalog entry has no package address.");
        try
        {
            var envelope = await http.GetFromJsonAsync<JsonElement>(url, JsonOptions, ct).ConfigureAwait(false);
            if (!envelope.TryGetProperty("package", out var package) || !envelope.TryGetProperty("signature", out var signature))
                return new VibeCatalogPackageResult(false, null, "The package is not signed.");
            var bytes = Convert.FromBase64String(package.GetString() ?? "");
            using var key = ECDsa.Create();
            key.ImportFromPem(publisherPublicKeyPem);
            if (!key.VerifyData(bytes, Convert.FromBase64String(signature.GetString() ?? ""), HashAlgorithmName.SHA256))
                return new VibeCatalogPackageResult(false, null, "The package signature does not match the publisher.");
            return new VibeCatalogPackageResult(true, Encoding.UTF8.GetString(bytes), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException or InvalidOperationException)
        {
            return new VibeCatalogPackageResult(false, null, "The package could not be fetched: " + ex.Message);
        }
    }
}
