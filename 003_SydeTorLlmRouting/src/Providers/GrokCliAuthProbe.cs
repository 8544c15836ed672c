/*
 * Decides whether a CLI has a usable signed-in account session by inspecting its auth.json cache,
 * returning a flag and a user-facing message that never contains token values. Probe resolves the
 * directory from the argument, then GROK_HOME, then a .grok folder in the user profile. It reads
 * the file under a size cap, parses it leniently, and rejects explicit API-key mode before
 * searching the root and nested objects for OAuth tokens and expiry. Any exception while reading
 * or parsing becomes a generic failure message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Reads the grok CLI's on-disk OAuth cache (<c>auth.json</c>) without ever exposing
/// tokens to callers or logs. Only presence/expiry matter — token refresh/rotation
/// is left to the CLI itself.
/// </summary>
public static class GrokCliAuthProbe
{
    /// <summary>
    /// Counted in characters by ReadBounded; a longer file yields the size-limit message and is
    /// never parsed.
    /// </summary>
    internal const int MaximumAuthCharacters = 65_536;

    /// <summary>
    /// Returns <c>(true, detail)</c> when a plausible OAuth session cache exists and is
    /// not yet known-expired. An access-only session remains optimistic because the CLI
    /// can use still-valid credentials without a refresh token; refresh tokens are owned by the CLI.
    /// </summary>
    public static (bool Success, string Detail) Probe(string? configDirectory = null,
        DateTimeOffset? utcNow = null)
    {
        // utcNow replaces the clock used for expiry checks.
        var now = utcNow ?? DateTimeOffset.UtcNow;
        var configDir = ResolveConfigDirectory(configDirectory);
        var authPath = Path.Combine(configDir, "auth.json");

        if (!File.Exists(authPath))
            return (false, "Grok Build CLI is installed but has no cached sign-in (~/.grok/auth.json). "
                           + "Run `grok login` in a terminal to sign in with your xAI account.");

        try
        {
            var authText = ReadBounded(authPath);
            if (authText is null)
                return (false, "Grok Build CLI auth.json exceeded the safe size limit; run `grok login` to repair its session.");
            // Comments and trailing commas are tolerated. Other malformed JSON throws and ends in
            // the catch below.
            using var doc = JsonDocument.Parse(authText, LenientJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (false, "Grok Build CLI auth.json could not be read; run `grok login` to re-authenticate.");

            // Grok Build also stores metered API-key mode in auth.json. That proves the xAI key
            // still exists, but not that the user is authenticated with their subscription.
            if (IsExplicitApiKeyMode(root))
                return (false,
                    "Grok Build CLI is configured for metered API-key mode instead of an xAI account session. "
                    + "Run `grok login` to authenticate your subscription, or configure the Grok API provider directly.");

            // The on-disk shape varies (flat tokens, nested oauth, etc.), so look for token
            // fields at the root and in known nested objects.
            var oauthState = InspectOAuthSession(root, now);
            // An explicit API-key mode has already failed above, even if tokens exist. Otherwise
            // an OAuth session found anywhere wins over api_key fields, so
            // {"access_token":"x","api_key":"y"} succeeds. Those fields only change the failure
            // message when no session was found.
            if (oauthState == OAuthState.Valid)
                return (true, "Grok Build CLI has an authenticated xAI account session.");

            if (oauthState == OAuthState.Expired)
                return (false,
                    "Grok Build CLI subscription session has expired and cannot be refreshed automatically. "
                    + "Run `grok login` in a terminal to sign in again.");

            if (HasNonEmptyString(root, "api_key") || HasNonEmptyString(root, "apiKey"))
                return (false,
                    "Grok Build CLI is configured with a metered API key instead of an xAI account session. "
                    + "Run `grok login` to authenticate your subscription, or configure the Grok API provider directly.");

            return (false,
                "Grok Build CLI auth.json has no active OAuth session. Run `grok login` in a terminal to sign in.");
        }
        catch (Exception)
        {
            // Never echo raw parse/IO detail — it may contain token material from a
            // corrupted file. A corrupt cache is simply reported as needing re-login.
            return (false, "Grok Build CLI auth.json could not be read; run `grok login` to repair its session.");
        }
    }

    /// <summary>
    /// An explicit argument is returned as given without trimming, GROK_HOME is trimmed, and
    /// otherwise .grok under the user profile is used.
    /// </summary>
    internal static string ResolveConfigDirectory(string? configDirectory = null)
    {
        if (!string.IsNullOrWhiteSpace(configDirectory))
            return configDirectory!;

        var grokHome = Environment.GetEnvironmentVariable("GROK_HOME");
        if (!string.IsNullOrWhiteSpace(grokHome))
            return grokHome.Trim();

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".grok");
    }

    /// <summary>
    /// A token expiring within one minute of now already counts as expired; for example, an expiry
    /// 30 seconds ahead gives Expired.
    /// </summary>
    private static readonly TimeSpan ExpirationClockSkew = TimeSpan.FromMinutes(1);
    private static readonly JsonDocumentOptions LenientJson = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    private enum OAuthState { None, Valid, Expired }

    /// <summary>
    /// Reads 4096-character chunks and checks the running total before appending, so the result
    /// never exceeds MaximumAuthCharacters. Exactly 65,536 characters are returned, while 65,537
    /// give null.
    /// </summary>
    private static string? ReadBounded(string path)
    {
        using var reader = new StreamReader(path);
        var buffer = new char[4096];
        var builder = new System.Text.StringBuilder();
        while (true)
        {
            var count = reader.Read(buffer, 0, buffer.Length);
            if (count == 0) break;
            if (builder.Length + count > MaximumAuthCharacters) return null;
            builder.Append(buffer, 0, count);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Called on the root only. Any listed property whose trimmed value matches api_key, apiKey,
    /// api-key or api, ignoring case, means API-key mode, so even "type":"api" counts.
    /// </summary>
    private static bool IsExplicitApiKeyMode(JsonElement element)
    {
        foreach (var property in new[] { "auth_mode", "authMode", "auth_type", "authType", "mode", "type", "method" })
        {
            var value = ReadString(element, property);
            if (!string.IsNullOrWhiteSpace(value)
                && (value!.Equals("api_key", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("apiKey", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("api-key", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("api", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tokens directly on this object decide first. A refresh token always makes it Valid. An
    /// access-style token alone is Expired only if a readable expiry is at or before now plus the
    /// skew, and Valid when no expiry is found. Only when this object has no tokens does it recurse
    /// into oauth, tokens, session and credentials children, in that order and at any depth. The
    /// first Valid child wins, and Expired is returned only when no child was Valid but one was
    /// Expired.
    /// </summary>
    private static OAuthState InspectOAuthSession(JsonElement element, DateTimeOffset now)
    {
        var hasRefresh = HasNonEmptyString(element, "refresh_token") || HasNonEmptyString(element, "refreshToken");
        var hasAccess = HasNonEmptyString(element, "access_token")
                        || HasNonEmptyString(element, "accessToken")
                        || HasNonEmptyString(element, "session_token")
                        || HasNonEmptyString(element, "sessionToken")
                        || HasNonEmptyString(element, "id_token")
                        || HasNonEmptyString(element, "idToken");

        if (hasAccess || hasRefresh)
        {
            if (!hasRefresh && TryReadExpiry(element, out var expiresAt)
                && expiresAt <= now + ExpirationClockSkew)
                return OAuthState.Expired;

            return OAuthState.Valid;
        }

        var sawExpired = false;
        foreach (var childName in new[] { "oauth", "tokens", "session", "credentials" })
        {
            if (!element.TryGetProperty(childName, out var child)
                || child.ValueKind != JsonValueKind.Object)
                continue;

            var state = InspectOAuthSession(child, now);
            if (state == OAuthState.Valid) return OAuthState.Valid;
            if (state == OAuthState.Expired) sawExpired = true;
        }

        return sawExpired ? OAuthState.Expired : OAuthState.None;
    }

    /// <summary>
    /// The first listed property with a usable value wins; a present but unusable value moves on to
    /// the next name. Positive integers at or above 100,000,000,000 are read as Unix milliseconds
    /// and smaller ones as seconds: 5,000 is seconds, while 200,000,000,000 is milliseconds. Zero,
    /// negative and fractional numbers are skipped, and strings are parsed with the invariant
    /// culture.
    /// </summary>
    private static bool TryReadExpiry(JsonElement element, out DateTimeOffset expiresAt)
    {
        foreach (var property in new[] { "expires_at", "expiresAt", "expiry", "expiry_date" })
        {
            if (!element.TryGetProperty(property, out var value))
                continue;

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var unix) && unix > 0)
            {
                expiresAt = unix >= 100_000_000_000
                    ? DateTimeOffset.FromUnixTimeMilliseconds(unix)
                    : DateTimeOffset.FromUnixTimeSeconds(unix);
                return true;
            }

            if (value.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed))
            {
                expiresAt = parsed;
                return true;
            }
        }

        expiresAt = default;
        return false;
    }

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string; otherwise it gives the
    /// trimmed text.
    /// </summary>
    private static string? ReadString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString()?.Trim();
    }

    /// <summary>
    /// Whitespace-only values count as empty.
    /// </summary>
    private static bool HasNonEmptyString(JsonElement obj, string propertyName)
        => !string.IsNullOrWhiteSpace(ReadString(obj, propertyName));
}
