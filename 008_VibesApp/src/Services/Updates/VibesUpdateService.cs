using System.Diagnostics;
using System.Net.Http.Json;

namespace Vibes.App.Services.Updates;

/// <summary>The published release the update feed describes.</summary>
public sealed record VibesUpdateManifest(string Version, string DownloadUrl, string? Notes = null);

/// <summary>Outcome of an update check; Manifest is the feed's release when one was read.</summary>
public sealed record VibesUpdateCheckResult(bool UpdateAvailable, string? LatestVersion, VibesUpdateManifest? Manifest);

/// <summary>
/// Checks the update feed for a newer release of Vibes and starts its download. The feed URL can
/// be overridden with the Vibes_UPDATE_URL setting so runs can point at a different host.
/// </summary>
public sealed class VibesUpdateService
{
    private readonly HttpClient _http;

    public VibesUpdateService(HttpClient http)
    {
        _http = http;
    }

    public string FeedUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("Vibes_UPDATE_URL");
            return string.IsNullOrWhiteSpace(env) ? "https://catalog.example/api/vibes/update" : env;
        }
    }

    /// <summary>The running version of the app.</summary>
    public static Version CurrentVersion => typeof(VibesUpdateService).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>An update is available when the feed's version is newer than the running one.</summary>
    public async Task<VibesUpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var manifest = await _http.GetFromJsonAsync<VibesUpdateManifest>(FeedUrl, ct).ConfigureAwait(false);
        if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
            return new VibesUpdateCheckResult(false, manifest?.Version, manifest);
        return new VibesUpdateCheckResult(latest > CurrentVersion, manifest.Version, manifest);
    }

    /// <summary>Opens the release's download with the system, which hands it to the browser or installer.</summary>
    public Task StartUpdateAsync(VibesUpdateManifest manifest)
    {
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The update has no HTTPS download address.");
        Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
