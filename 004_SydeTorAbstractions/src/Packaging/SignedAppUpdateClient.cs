/*
 * Fetches a release manifest and its installer script over HTTPS, and rejects any manifest that
 * fails the signed install-plan check or names a different app or channel. ReadAsync, IsNewer and
 * ReadInstallerAsync each call Validate again, so no path works from an unchecked plan. Every
 * network read goes through DownloadAsync, which enforces the scheme and size limits.
 */
using System.Net.Http;
using System.Text.Json;

namespace SydeTor.Abstractions.Packaging;

public sealed class SignedAppUpdateClient(HttpClient http, string appName, string channel,
    string publicKeyPem, SignedAppReleasePlatform platform)
{
    public async Task<SignedAppReleaseManifest> ReadAsync(Uri url, CancellationToken ct = default)
    {
        // The manifest is capped at 1024*1024 = 1,048,576 bytes. Web defaults match camelCase
        // property names without regard to case, and a JSON null body deserializes to null, which
        // is turned into the exception.
        var bytes = await DownloadAsync(url, 1024 * 1024, ct);
        var m = JsonSerializer.Deserialize<SignedAppReleaseManifest>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("The update manifest was empty.");
        // The returned plan is discarded; Validate is called only so that a bad manifest throws.
        Validate(m); return m;
    }
    public SignedAppReleaseInstallPlan Validate(SignedAppReleaseManifest manifest)
    {
        // A null plan means the check failed, and its message becomes the exception text. This
        // check runs before the product and channel comparison.
        var plan = SignedAppReleaseSigning.TryBuildInstallPlan(manifest, platform,
            publicKeyPem, out var message) ?? throw new InvalidDataException(message);
        if (!string.Equals(manifest.AppName, appName, StringComparison.Ordinal) ||
            !string.Equals(manifest.Channel, channel, StringComparison.Ordinal))
            throw new InvalidDataException("This update belongs to a different product or release channel.");
        // For example, "2.1.0" parses but "2.1-beta" is rejected.
        if (!Version.TryParse(plan.Asset.Version, out _))
            throw new InvalidDataException("The update has an invalid platform version.");
        return plan;
    }
    public bool IsNewer(SignedAppReleaseManifest manifest, string currentVersion) =>
        Version.Parse(Validate(manifest).Asset.Version) > Version.Parse(currentVersion);
    public async Task<byte[]> ReadInstallerAsync(SignedAppReleaseManifest manifest, CancellationToken ct = default)
    {
        var plan = Validate(manifest);
        var script = await DownloadAsync(plan.ScriptUrl, 1024*1024, ct);
        // The hash of the bytes actually downloaded must equal the signed ScriptSha256 before any
        // bytes are returned.
        if (!PublisherSigning.HashesMatch(plan.ScriptSha256, PublisherSigning.Sha256Hex(script))) throw new InvalidDataException("The updater checksum did not match its signed manifest.");
        return script;
    }
    private async Task<byte[]> DownloadAsync(Uri url, int limit, CancellationToken ct)
    {
        if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
            throw new InvalidDataException("Updates require HTTPS.");
        // Reading headers first lets the Content-Length check run before the body is buffered.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // RequestUri holds the final address after automatic redirects.
        if (response.RequestMessage?.RequestUri is { } final &&
            final.Scheme != Uri.UriSchemeHttps && !final.IsLoopback) throw new InvalidDataException("The update download redirected away from HTTPS.");
        // A missing Content-Length compares as false, so the loop below still enforces the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("The update response was too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream(); var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        { if (output.Length + read > limit) throw new InvalidDataException("The update response was too large."); output.Write(buffer, 0, read); }
        return output.ToArray();
    }
}
