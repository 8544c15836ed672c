using System.Text;
using System.Text.Json;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Http;

namespace SydeTor.Services.Scripting;

/// <summary>
/// File access for authored services: every path is resolved inside the service's own workspace
/// jail, and writes, copies and moves create missing parent directories. An optional byte budget caps
/// what the whole jail may hold. Each operation reports a short line to the optional activity trail.
/// </summary>
public sealed class ScriptFiles
{
    /// <summary>
    /// Writing without a byte-order mark keeps the file's length equal to the text's UTF-8 byte
    /// count measured for the quota.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly IServiceFileWorkspace? _workspace;
    private readonly CancellationToken _cancellation;
    private readonly Action<string>? _activity;
    private readonly long? _maxWorkspaceBytes;

    /// <summary>
    /// <paramref name="maxWorkspaceBytes"/>: total byte budget the app's jail directory may hold
    /// (every write/copy measures the whole jail — see <see cref="EnsureQuota"/>);
    /// null/non-positive disables the check.
    /// </summary>
    public ScriptFiles(IServiceFileWorkspace? workspace, CancellationToken cancellation, Action<string>? activity = null, long? maxWorkspaceBytes = null)
    {
        _workspace = workspace;
        _cancellation = cancellation;
        _activity = activity;
        // A zero or negative budget becomes null, so only a positive value turns the quota check
        // on.
        _maxWorkspaceBytes = maxWorkspaceBytes is > 0 ? maxWorkspaceBytes : null;
    }

    /// <summary>
    /// Rejects a write/copy once the app's jail already holds <see cref="_maxWorkspaceBytes"/>
    /// plus the incoming file, so an authored app fails cleanly instead of running the disk out
    /// mid-write. Re-measured per call; the replaced file's old size is excluded so overwriting in
    /// place stays legal.
    /// </summary>
    private void EnsureQuota(string resolvedPath, long incomingBytes)
    {
        if (_maxWorkspaceBytes is not { } budget) return;
        var root = RequireWorkspace().Root;
        // A jail directory that doesn't exist yet holds nothing, so no measuring is needed.
        if (!Directory.Exists(root)) return;

        long used = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = new FileInfo(file);
                // The file being replaced is left out of the total. Otherwise an overwrite would
                // count both its old and new size. Example: with a budget of 100, a 60-byte file
                // rewritten as 70 bytes is measured as 70, not 130.
                if (!string.Equals(info.FullName, resolvedPath, StringComparison.OrdinalIgnoreCase))
                    used += info.Length;
            }
            catch (FileNotFoundException) { /* raced a delete — not our problem */ }
        }
        // Going over is strict, so landing exactly on the budget still passes. Example: budget
        // 1,000, 900 used, 100 incoming gives 1,000 and is allowed; 101 incoming throws.
        if (used + incomingBytes > budget)
            throw new InvalidOperationException(
                $"This app's file workspace is full ({used + incomingBytes:N0} bytes would exceed the {budget:N0}-byte limit). " +
                "Delete files you no longer need with Files.Delete, or keep less data on disk.");
    }

    /// <summary>The absolute root of this service's jail.</summary>
    public string Root => RequireWorkspace().Root;

    public bool Exists(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        var full = Resolve(path);
        var exists = File.Exists(full) || Directory.Exists(full);
        Observe("checked " + Display(path));
        return exists;
    }
    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a missing file or a directory.
    /// </summary>
    public long GetLength(string path) { _cancellation.ThrowIfCancellationRequested(); var value = new FileInfo(Resolve(path)).Length; Observe($"inspected {Display(path)} ({value} bytes)"); return value; }
    public async Task<byte[]> ReadAllBytesAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(Resolve(path), _cancellation).ConfigureAwait(false);
        Observe($"read {Display(path)} ({bytes.Length} bytes)");
        return bytes;
    }
    public async Task<string> ReadAllTextAsync(string path)
    {
        // Encoding.UTF8 reading drops a leading byte-order mark if one is present.
        var text = await File.ReadAllTextAsync(Resolve(path), Encoding.UTF8, _cancellation).ConfigureAwait(false);
        Observe($"read {Display(path)} ({text.Length} chars)");
        return text;
    }
    public async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The quota is checked before parent directories are created, so a rejected write leaves
        // no new directories behind.
        var full = Resolve(path); EnsureQuota(full, bytes.Length); EnsureParentDirectory(full);
        await File.WriteAllBytesAsync(full, bytes, _cancellation).ConfigureAwait(false);
        Observe($"wrote {Display(path)} ({bytes.Length} bytes)");
    }
    public async Task WriteAllTextAsync(string path, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Encoding.UTF8.GetByteCount counts no preamble. This matches the bytes Utf8NoBom writes,
        // so the quota sees exactly what lands on disk.
        var full = Resolve(path); EnsureQuota(full, Encoding.UTF8.GetByteCount(text)); EnsureParentDirectory(full);
        await File.WriteAllTextAsync(full, text, Utf8NoBom, _cancellation).ConfigureAwait(false);
        Observe($"wrote {Display(path)} ({text.Length} chars)");
    }
    public string[] ListFiles(string path = ".", string pattern = "*", bool recursive = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        // A blank pattern falls back to "*". The returned paths are built from the resolved path,
        // so they are the jail's absolute paths, not the script's relative ones.
        var effectivePattern = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern;
        var patternDirectory = Path.GetDirectoryName(effectivePattern);
        var directory = Resolve(string.IsNullOrEmpty(patternDirectory) ? path : Path.Combine(path, patternDirectory));
        var files = Directory.GetFiles(directory, Path.GetFileName(effectivePattern), recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        Observe($"listed {Display(path)} ({files.Length} files)");
        return files;
    }
    public void CreateDirectory(string path)
    {
        _cancellation.ThrowIfCancellationRequested(); Directory.CreateDirectory(Resolve(path));
        Observe("created directory " + Display(path));
    }
    public void Copy(string sourcePath, string destinationPath, bool overwrite = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        var destination = Resolve(destinationPath);
        // The source is measured before anything is created, so a missing source throws
        // FileNotFoundException before any directory appears.
        EnsureQuota(destination, new FileInfo(Resolve(sourcePath)).Length);
        EnsureParentDirectory(destination);
        File.Copy(Resolve(sourcePath), destination, overwrite);
        Observe("copied " + Display(sourcePath) + " to " + Display(destinationPath));
    }
    public void Move(string sourcePath, string destinationPath, bool overwrite = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        // No quota check is made. A move inside the jail leaves the total unchanged, or smaller
        // when overwrite replaces a file.
        var destination = Resolve(destinationPath); EnsureParentDirectory(destination);
        File.Move(Resolve(sourcePath), destination, overwrite);
        Observe("moved " + Display(sourcePath) + " to " + Display(destinationPath));
    }
    public void Delete(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        var full = Resolve(path);
        // The directory delete is non-recursive, so a non-empty directory throws IOException. A
        // path that exists as neither file nor directory is a no-op, but it is still reported as
        // deleted.
        if (File.Exists(full)) File.Delete(full); else if (Directory.Exists(full)) Directory.Delete(full, recursive: false);
        Observe("deleted " + Display(path));
    }

    private IServiceFileWorkspace RequireWorkspace() => _workspace ?? throw new InvalidOperationException(
        "This host did not configure an authored-service file workspace.");

    /// <summary>
    /// Every operation passes through here, so each one checks cancellation and lets the workspace
    /// resolve the path inside the jail.
    /// </summary>
    private string Resolve(string path) { _cancellation.ThrowIfCancellationRequested(); return RequireWorkspace().Resolve(path); }

    private static void EnsureParentDirectory(string path) { var parent = Path.GetDirectoryName(path); if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent); }
    private void Observe(string message) => _activity?.Invoke(message);
    /// <summary>
    /// The trail gets at most 160 characters of the trimmed path. A null path shows as empty.
    /// </summary>
    private static string Display(string path) { var value = path?.Trim() ?? ""; return value.Length <= 160 ? value : value[..160]; }
}

/// <summary>The result of a web verb: status, body and success flag, plus the response's byte count, body hash and content type.</summary>
public sealed record ScriptWebResponse(int Status, string Body, bool Ok)
{
    public long? ByteCount { get; init; }
    public string? BodySha256 { get; init; }
    public string? ContentType { get; init; }
}

/// <summary>
/// Outbound HTTP for authored services, optionally limited to a list of allowed hosts. Requests can
/// present a vaulted credential, either named explicitly (<see cref="SendWithCredential(string, string?, string, string, string?, IDictionary{string, string}?, string?)"/>)
/// or taken from the host's configured default (<see cref="SendWithDefaultCredential(string?, string, string, string?, IDictionary{string, string}?, string?)"/>).
/// A vaulted secret is used, never handed to the script: it is scrubbed from the response body.
/// </summary>
public sealed class ScriptWeb
{
    private readonly IServiceHttpClient _http;
    private readonly ICredentialStore? _credentials;
    private readonly string? _defaultCredentialRef;
    private readonly CancellationToken _ct;
    private readonly IReadOnlyCollection<string>? _allowedHosts;
    private readonly Action<string>? _activity;

    public ScriptWeb(IServiceHttpClient http, CancellationToken ct, ICredentialStore? credentials = null, string? defaultCredentialRef = null,
        IReadOnlyCollection<string>? allowedHosts = null, Action<string>? activity = null)
    {
        _http = http;
        _credentials = credentials;
        _defaultCredentialRef = defaultCredentialRef;
        _ct = ct;
        _activity = activity;
        // An empty collection leaves the web unconfined (null). Entries that normalize to empty
        // are dropped, so a list of only blanks becomes an empty array and fails closed in
        // IsHostAllowed.
        _allowedHosts = allowedHosts is { Count: > 0 } ? allowedHosts.Select(NormalizeHost).Where(h => h.Length > 0).ToArray() : null;
    }

    public Task<string> Get(string url) => Body("GET", url, null, null);
    public Task<string> Get(string url, IDictionary<string, string> headers) => Body("GET", url, null, headers);
    public Task<string> Post(string url, string body) => Body("POST", url, body, null);
    public Task<string> Post(string url, string body, IDictionary<string, string> headers) => Body("POST", url, body, headers);
    public Task<string> Put(string url, string body) => Body("PUT", url, body, null);
    public Task<string> Patch(string url, string body) => Body("PATCH", url, body, null);
    public Task<string> Delete(string url) => Body("DELETE", url, null, null);

    /// <summary>Full response (status + ok + body) for a chosen method.</summary>
    public async Task<ScriptWebResponse> Send(string method, string url, string? body = null, IDictionary<string, string>? headers = null)
    {
        // A blocked request returns status 0 with the reason as its body instead of throwing, and
        // records nothing to the activity trail.
        if (!IsHostAllowed(url, out var why))
            return new ScriptWebResponse(0, why, Ok: false);
        // Only the host is logged, never the path or query string.
        _activity?.Invoke($"HTTP {method} {SafeHost(url)} started");
        try
        {
            var r = await _http.SendAsync(new ServiceHttpRequest(method, url, AsReadOnly(headers),
                body, AllowRedirects: _allowedHosts is null), _ct).ConfigureAwait(false);
            _activity?.Invoke($"HTTP {method} {SafeHost(url)} returned {r.Status}");
            return new ScriptWebResponse(r.Status, r.Body, r.Ok)
            {
                ByteCount = r.ByteCount,
                BodySha256 = r.BodySha256,
                ContentType = r.ContentType
            };
        }
        catch
        {
            _activity?.Invoke($"HTTP {method} {SafeHost(url)} failed");
            throw;
        }
    }

    /// <summary>Binary-safe form of <see cref="Send"/>. Host enforcement and observable side effects are identical.</summary>
    public async Task<ScriptWebResponse> SendBytes(string method, string url, byte[] body, string contentType = "application/octet-stream",
        IDictionary<string, string>? headers = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (!IsHostAllowed(url, out var why))
            return new ScriptWebResponse(0, why, Ok: false);
        _activity?.Invoke($"HTTP {method} {SafeHost(url)} started ({body.Length} binary bytes)");
        try
        {
            var response = await _http.SendAsync(new ServiceHttpRequest(method, url, AsReadOnly(headers), null,
                AllowRedirects: _allowedHosts is null, body, string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType), _ct).ConfigureAwait(false);
            _activity?.Invoke($"HTTP {method} {SafeHost(url)} returned {response.Status}");
            return new ScriptWebResponse(response.Status, response.Body, response.Ok) { ByteCount = response.ByteCount, BodySha256 = response.BodySha256, ContentType = response.ContentType };
        }
        catch { _activity?.Invoke($"HTTP {method} {SafeHost(url)} failed"); throw; }
    }

    /// <summary>
    /// Egress gate: <c>_allowedHosts</c> is null when the vibe is unconfined, and then everything
    /// passes. Otherwise a host matches its own entry or any subdomain of it, so listing
    /// "github.com" also permits "api.github.com" — but "notgithub.com" matches nothing (the
    /// suffix check requires the dot boundary). A non-empty list with no valid entries fails
    /// closed.
    /// </summary>
    private bool IsHostAllowed(string url, out string blockedReason)
    {
        blockedReason = string.Empty;
        if (_allowedHosts is null)
            return true;
        if (_allowedHosts.Count == 0)
        {
            blockedReason = "Blocked: this vibe's allowed-site list has no usable entries, so all web access is off until it's fixed on the app's page.";
            return false;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            blockedReason = "Blocked: this vibe is limited to specific sites, and that request's address couldn't be checked.";
            return false;
        }
        var host = uri.Host;
        foreach (var allowed in _allowedHosts)
            if (host.Equals(allowed, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase))
                return true;
        blockedReason =
            $"Blocked: this vibe's web access is limited to {string.Join(", ", _allowedHosts)}, and '{host}' isn't on that list. " +
            "The vibe's owner can change the allowed sites on its Agents & tools page.";
        return false;
    }

    /// <summary>'https://GitHub.com/' → 'github.com'; garbage entries degrade to their own
    /// lowercased text instead of vanishing (an entry can match nothing, never open the gate further).</summary>
    private static string NormalizeHost(string entry)
    {
        // A trailing dot from a fully qualified name is removed, so "example.com." matches
        // "example.com".
        var trimmed = (entry ?? string.Empty).Trim().TrimEnd('.');
        if (trimmed.Length == 0)
            return string.Empty;
        return Uri.TryCreate(trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "https://" + trimmed,
            UriKind.Absolute, out var uri)
            ? uri.Host
            : trimmed.ToLowerInvariant();
    }

    // -- vaulted-credential-presented sends ----------------

    /// <summary>
    /// Sends a request presenting a vaulted credential without handing the script the secret: the
    /// vault entry <paramref name="credentialRef"/> names is resolved, its token is presented per
    /// <paramref name="authScheme"/>, and the script only sees the response, with the secret scrubbed.
    /// <paramref name="authScheme"/> (default "bearer"): "bearer" (Authorization: Bearer &lt;token&gt;);
    /// "header" (sets the header named in <paramref name="authName"/>, defaulting to "Authorization",
    /// to the token); "query" (appends <paramref name="authName"/> = token — defaulting to
    /// "access_token" — URL-encoded). Anything else returns an "unsupported" result. A missing
    /// credential store or vault entry is a clear result too.
    /// </summary>
    public async Task<ScriptWebResponse> SendWithCredential(string credentialRef, string? authScheme, string method, string url,
        string? body = null, IDictionary<string, string>? headers = null, string? authName = null)
    {
        if (_credentials is null)
            return new ScriptWebResponse(0, "No credential store is available in this host.", Ok: false);
        if (string.IsNullOrWhiteSpace(credentialRef))
            return new ScriptWebResponse(0, "credentialRef is required.", Ok: false);
        // Surrounding whitespace in the reference is trimmed before the lookup.
        var secret = await _credentials.GetAsync(credentialRef.Trim(), _ct).ConfigureAwait(false);
        // A blank stored secret is reported the same as a missing one.
        if (string.IsNullOrWhiteSpace(secret))
            return new ScriptWebResponse(0, $"Credential '{credentialRef}' was not found.", Ok: false);

        return await SendWithSecretAsync(secret, authScheme, method, url, body, headers, authName).ConfigureAwait(false);
    }

    public async Task<ScriptWebResponse> SendWithCredential(string credentialRef, string? authScheme, string method, string url,
        byte[]? body, IDictionary<string, string>? headers = null, string? authName = null)
    {
        if (_credentials is null)
            return new ScriptWebResponse(0, "No credential store is available in this host.", Ok: false);
        if (string.IsNullOrWhiteSpace(credentialRef))
            return new ScriptWebResponse(0, "credentialRef is required.", Ok: false);
        var secret = await _credentials.GetAsync(credentialRef.Trim(), _ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(secret))
            return new ScriptWebResponse(0, $"Credential '{credentialRef}' was not found.", Ok: false);
        return await SendWithSecretBytesAsync(secret, authScheme, method, url, body, headers, authName).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as <see cref="SendWithCredential(string, string?, string, string, string?, IDictionary{string, string}?, string?)"/>
    /// but uses the host's configured default credential ref. Returns a clear result, never a secret,
    /// when no default exists.
    /// </summary>
    public Task<ScriptWebResponse> SendWithDefaultCredential(string? authScheme, string method, string url,
        string? body = null, IDictionary<string, string>? headers = null, string? authName = null)
    {
        if (string.IsNullOrWhiteSpace(_defaultCredentialRef))
            return Task.FromResult(new ScriptWebResponse(0,
                "No default credentialRef is configured for this tool.", Ok: false));
        // The check above guarantees a non-blank reference here.
        return SendWithCredential(_defaultCredentialRef!, authScheme, method, url, body, headers, authName);
    }

    public Task<ScriptWebResponse> SendWithDefaultCredential(string? authScheme, string method, string url,
        byte[]? body, IDictionary<string, string>? headers = null, string? authName = null)
    {
        if (string.IsNullOrWhiteSpace(_defaultCredentialRef))
            return Task.FromResult(new ScriptWebResponse(0, "No default credentialRef is configured for this tool.", Ok: false));
        return SendWithCredential(_defaultCredentialRef!, authScheme, method, url, body, headers, authName);
    }

    private async Task<string> Body(string method, string url, string? body, IDictionary<string, string>? headers)
    {
        // Status is discarded, so a blocked request yields its reason text and an error response
        // yields its body, both as plain strings.
        var response = await Send(method, url, body, headers).ConfigureAwait(false);
        return response.Body;
    }

    private async Task<ScriptWebResponse> SendWithSecretAsync(string secret, string? authScheme, string method, string url,
        string? body, IDictionary<string, string>? headers, string? authName)
    {
        var token = ExtractBearerToken(secret);
        // The script's headers are copied case-insensitively, so the auth header set below
        // replaces a script-supplied one of any casing. Two script keys differing only by case
        // make this copy throw ArgumentException.
        var merged = headers is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        // A null scheme means bearer. Scheme names are matched case-insensitively after trimming.
        switch ((authScheme ?? "bearer").Trim().ToLowerInvariant())
        {
            case "bearer":
                merged["Authorization"] = "Bearer " + token;
                break;
            case "header":
                merged[string.IsNullOrWhiteSpace(authName) ? "Authorization" : authName!] = token;
                break;
            case "query":
                var queryName = string.IsNullOrWhiteSpace(authName) ? "access_token" : authName!;
                // The query name and token are both percent-encoded. "&" is used when the URL
                // already has a query.
                url = url + (url.Contains('?') ? "&" : "?") + Uri.EscapeDataString(queryName) + "="
                    + Uri.EscapeDataString(token);
                break;
            default:
                return new ScriptWebResponse(0, $"Unsupported authScheme '{authScheme}'. Use bearer, header, or query.", Ok: false);
        }

        var shaped = await Send(method, url, body, merged).ConfigureAwait(false);
        // Both the extracted token and the full stored text are scrubbed, since they differ when
        // the secret is JSON. Only the body is scrubbed.
        return shaped with { Body = CredentialEcho.Scrub(shaped.Body, token, secret) };
    }

    private async Task<ScriptWebResponse> SendWithSecretBytesAsync(string secret, string? authScheme, string method, string url,
        byte[]? body, IDictionary<string, string>? headers, string? authName)
    {
        var token = ExtractBearerToken(secret);
        var merged = headers is null ? new(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        switch ((authScheme ?? "bearer").Trim().ToLowerInvariant())
        {
            case "bearer": merged["Authorization"] = "Bearer " + token; break;
            case "header": merged[string.IsNullOrWhiteSpace(authName) ? "Authorization" : authName!] = token; break;
            case "query":
                var queryName = string.IsNullOrWhiteSpace(authName) ? "access_token" : authName!;
                url += (url.Contains('?') ? "&" : "?") + Uri.EscapeDataString(queryName) + "=" + Uri.EscapeDataString(token);
                break;
            default: return new(0, $"Unsupported authScheme '{authScheme}'. Use bearer, header, or query.", Ok: false);
        }
        // A Content-Type from the script's headers, matched in any casing, becomes the binary
        // media type. It is removed so it isn't also sent as an ordinary header.
        var media = merged.TryGetValue("Content-Type", out var tendered) ? tendered : "application/octet-stream";
        merged.Remove("Content-Type");
        // SendBytes requires a non-null body and throws ArgumentNullException otherwise. This
        // happens only after the credential has been looked up.
        var shaped = await SendBytes(method, url, body!, media, merged).ConfigureAwait(false);
        return shaped with { Body = CredentialEcho.Scrub(shaped.Body, token, secret) };
    }

    /// <summary>
    /// Pulls the token out of a vaulted credential's stored text: a JSON object whose
    /// "access_token" property is a non-blank string yields that string; anything else (a plain
    /// token, a "Bearer ..." string) is returned as is.
    /// </summary>
    private static string ExtractBearerToken(string secret)
    {
        try
        {
            // JsonDocument.Parse throws on non-JSON text. That exception is swallowed below so the
            // raw text is used as the token.
            using var doc = JsonDocument.Parse(secret);
            // A JSON object without a non-blank string "access_token" also falls through, and the
            // whole text is sent as the token.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("access_token", out var accessToken)
                && accessToken.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(accessToken.GetString()))
            {
                return accessToken.GetString()!;
            }
        }
        catch
        {
            // not JSON — the vaulted text is the token itself
        }
        return secret;
    }

    private static IReadOnlyDictionary<string, string>? AsReadOnly(IDictionary<string, string>? headers)
        => headers is null ? null : new Dictionary<string, string>(headers);

    /// <summary>Just the host, for the activity trail — a URL can carry credentials
    /// (user:pass@host) or long token query strings the trail should never mirror.</summary>
    private static string SafeHost(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && !string.IsNullOrWhiteSpace(u.Host)
            ? u.Host
            : "unparseable-host";
}
