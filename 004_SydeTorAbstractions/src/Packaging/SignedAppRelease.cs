/*
 * The signed release manifest an updater reads, the plan it derives for one platform, and the
 * check between them. The publisher signs the manifest's canonical JSON (the manifest with an
 * empty signature, serialized with default web options) with PublisherSigning.Sign. A plan is
 * built only when that signature verifies against the pinned key and exactly one asset names the
 * requested platform with an absolute script URL and a SHA-256 digest.
 */
using System.Text.Json;

namespace SydeTor.Abstractions.Packaging;

/// <summary>One platform's installer script as published in a release manifest.</summary>
public sealed record SignedAppReleaseAsset(
    SignedAppReleasePlatform Platform,
    string Version,
    Uri ScriptUrl,
    string ScriptSha256);

/// <summary>A published release: product, channel, platform assets and the publisher signature.</summary>
public sealed record SignedAppReleaseManifest
{
    public string AppName { get; init; } = "";
    public string Channel { get; init; } = "";
    public IReadOnlyList<SignedAppReleaseAsset> Assets { get; init; } = [];

    /// <summary>Base64 ECDSA signature over <see cref="SignedAppReleaseSigning.CanonicalDocument"/>.</summary>
    public string Signature { get; init; } = "";
}

/// <summary>The verified asset an updater may install on this platform.</summary>
public sealed record SignedAppReleaseInstallPlan(SignedAppReleaseAsset Asset)
{
    public Uri ScriptUrl => Asset.ScriptUrl;
    public string ScriptSha256 => Asset.ScriptSha256;
}

public static class SignedAppReleaseSigning
{
    private static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web);

    /// <summary>The exact text the publisher signs: the manifest with its signature emptied.</summary>
    public static string CanonicalDocument(SignedAppReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest with { Signature = "" }, Canonical);
    }

    /// <summary>
    /// Returns the plan for <paramref name="platform"/>, or null with the reason in
    /// <paramref name="message"/> when the signature, the asset or its digest is not acceptable.
    /// </summary>
    public static SignedAppReleaseInstallPlan? TryBuildInstallPlan(
        SignedAppReleaseManifest manifest,
        SignedAppReleasePlatform platform,
        string publicKeyPem,
        out string message)
    {
        if (manifest is null || manifest.Assets is null)
        {
            message = "The update manifest is incomplete.";
            return null;
        }

        if (!PublisherSigning.Verify(CanonicalDocument(manifest), manifest.Signature, publicKeyPem))
        {
            message = "The update manifest signature is not valid for this publisher.";
            return null;
        }

        var assets = manifest.Assets.Where(a => a is not null && a.Platform == platform).ToArray();
        if (assets.Length != 1)
        {
            message = "The update has no single release for this platform.";
            return null;
        }

        var asset = assets[0];
        // The scheme itself is enforced where the script is downloaded.
        if (asset.ScriptUrl is null || !asset.ScriptUrl.IsAbsoluteUri)
        {
            message = "The update installer has no absolute address.";
            return null;
        }

        if (asset.ScriptSha256 is not { Length: 64 } digest || !digest.All(Uri.IsHexDigit))
        {
            message = "The update installer has no valid SHA-256 digest.";
            return null;
        }

        message = "";
        return new SignedAppReleaseInstallPlan(asset);
    }
}
