using Microsoft.Extensions.Logging;
using SydeTor.Vibes.Sharing;

namespace Vibes.App.Services;

/// <summary>
/// Application-level entry point for the Vibe catalog. Resolves the manifest
/// URL (honoring the Vibes_VIBE_CATALOG_URL override so runs can point at a
/// different host), wires the host's IHttpClientFactory + ILogger, and exposes
/// the publisher pubkey used to verify package signatures. All business logic
/// lives in SydeTor.Vibes.Sharing.VibeCatalogClient.
/// </summary>
public sealed class VibesCatalogService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<VibesCatalogService> _logger;

    public const string DefaultPublisherName = "publisher.example";

    public VibesCatalogService(IHttpClientFactory httpClientFactory, ILogger<VibesCatalogService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// A fresh VibeCatalogClient is built per call around a named client from the factory, so no
    /// client instance is held between catalog requests.
    /// </summary>
    private VibeCatalogClient CreateClient() => new(_httpClientFactory.CreateClient("VibesCatalogService"));

    /// <summary>
    /// Manifest URL the catalog service reads. The Vibes_VIBE_CATALOG_URL
    /// env var overrides the default location.
    /// </summary>
    public string ManifestUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("Vibes_VIBE_CATALOG_URL");
            // Only a non-blank value overrides the default, so an empty or whitespace-only
            // variable falls back to the built-in URL.
            if (!string.IsNullOrWhiteSpace(env)) return env;

            return "https://catalog.example/api/vibes/catalog";
        }
    }

    /// <summary>
    /// PEM-encoded ECDSA-P256 SubjectPublicKeyInfo of the publisher. Every
    /// fetched Vibe Package envelope must verify against this key before the
    /// install path reads its bundle.
    /// </summary>
    private string PublisherPublicKeyPem =>
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\r\n" +
        "2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Manifest fetch is logged through this service's logger; the package fetch path below takes
    /// no logger.
    /// </summary>
    public Task<VibeCatalogFetchResult> GetCatalogAsync(CancellationToken ct = default)
        => CreateClient().TryFetchManifestAsync(ManifestUrl, _logger, ct);

    /// <summary>
    /// Both calls go through ManifestUrl, so the env override redirects package fetches as well as
    /// the catalog, while the verifying key stays fixed.
    /// </summary>
    public Task<VibeCatalogPackageResult> FetchVerifiedPackageAsync(VibeCatalogEntry entry, CancellationToken ct = default)
        => CreateClient().FetchPackageAsync(entry, ManifestUrl, PublisherPublicKeyPem, ct);
}
