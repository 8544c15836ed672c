/*
 * Builds and checks the environment and on-disk state for launching a provider's native CLI as a
 * child process, and denies admission unless every piece of evidence agrees. Capture copies a
 * fixed set of OS variables from the parent and points every home-style variable, plus the
 * provider's own home variable, at the evidence's CLI home. ValidateSnapshot accepts a dictionary
 * only if it has no other keys and those home entries name the same path. Validate checks, in
 * order, the provider catalog entry, where the home sits, filesystem links, the executable, the
 * auth file, the configuration inventory, the observed process JSON and a hashed
 * authentication-health receipt. Any failure throws UnauthorizedAccessException through Denied.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Text.Json;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Services;

/// <summary>Captures the classic process environment as one exact immutable fail-closed contract.</summary>
public static class InferenceLaunchEnvironmentContract
{
    /// <summary>
    /// OS variables passed through from the parent, matched case-insensitively, so a Windows "Path"
    /// key matches "PATH".
    /// </summary>
    private static readonly HashSet<string> OsEnvironment = new(StringComparer.OrdinalIgnoreCase)
    {
        "SystemRoot", "WINDIR", "PATH", "PATHEXT", "TEMP", "TMP", "TMPDIR",
        "LANG", "LC_ALL", "LC_CTYPE", "TZ", "NUMBER_OF_PROCESSORS",
        "PROCESSOR_ARCHITECTURE", "PROCESSOR_IDENTIFIER", "ProgramFiles", "ProgramFiles(x86)"
    };

    /// <summary>
    /// Home-style variables are never taken from the parent: Capture sets each one to the CLI home,
    /// and ValidateSnapshot requires each one to be present with that path.
    /// </summary>
    private static readonly string[] HomeEnvironment = ["HOME", "USERPROFILE", "APPDATA", "LOCALAPPDATA"];

    public static IReadOnlyDictionary<string, string?> Capture(InferenceAdmissionEvidence evidence)
    {
        // Case-insensitive keys make names that differ only in case collapse into one entry.
        var env = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
        {
            // Entries whose key is not a string are skipped.
            var name = entry.Key as string;
            if (name is not null && OsEnvironment.Contains(name)) env[name] = entry.Value?.ToString();
        }
        foreach (var name in HomeEnvironment) env[name] = evidence.CliHomePath;
        // Written last, so if the provider's variable name matches a copied OS or home name, the
        // CLI home path replaces the earlier value.
        env[evidence.CliHomeEnvironmentVariable] = evidence.CliHomePath;
        return env.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    public static void ValidateSnapshot(InferenceAdmissionEvidence evidence, IReadOnlyDictionary<string, string?>? snapshot)
    {
        // A null snapshot is denied. A key outside the allowed names is denied, and the provider
        // variable is compared case-sensitively while the other names are not. SamePath on "" is
        // false, so a null value also fails.
        if (snapshot is null || snapshot.Any(pair =>
                !OsEnvironment.Contains(pair.Key) &&
                !HomeEnvironment.Contains(pair.Key, StringComparer.OrdinalIgnoreCase) &&
                pair.Key != evidence.CliHomeEnvironmentVariable) ||
            HomeEnvironment.Any(name => !snapshot.TryGetValue(name, out var value) || !SamePath(value ?? "", evidence.CliHomePath)) ||
            !snapshot.TryGetValue(evidence.CliHomeEnvironmentVariable, out var cliHome) || !SamePath(cliHome ?? "", evidence.CliHomePath))
            throw Denied("The physical child environment has no exact sanitized owned-home snapshot.");
    }

    public static void Validate(InferenceAdmissionEvidence evidence, JsonElement observed, string workingDirectory, TimeSpan maximumAge)
    {
        // The repository root is the working directory's parent, and the CLI home must sit beneath
        // it but outside the working directory. Example: with working directory /r/app the root is
        // /r, so /r/.cli passes and /r/app/.cli is denied.
        var repositoryRoot = Path.GetDirectoryName(Path.GetFullPath(workingDirectory))!;
        var provider = ProviderPackCatalog.GetRequired(evidence.Provider).SubscriptionCli
            ?? throw Denied("This provider has no reviewed controlled CLI launch contract.");
        var controlled = provider.ControlledLaunch
            ?? throw Denied("This provider has no reviewed owned-home, configuration or file-authentication metadata.");
        // Beyond placement, the evidence must name the catalog's home variable, use file-mode
        // storage, report the auth file as present, and list the configuration roots exactly in
        // catalog order.
        if (!Path.IsPathFullyQualified(evidence.CliHomePath) ||
            !Directory.Exists(evidence.CliHomePath) || !IsChild(repositoryRoot, evidence.CliHomePath) ||
            IsChild(workingDirectory, evidence.CliHomePath) || SamePath(evidence.CliHomePath, workingDirectory) ||
            IsChild(evidence.CliHomePath, workingDirectory) ||
            evidence.CliHomeEnvironmentVariable != controlled.HomeEnvironmentVariable ||
            evidence.AuthenticationStorageMode != "file" ||
            !evidence.AuthenticationFilePresent ||
            !evidence.ConfigurationInventoryRoots.SequenceEqual(controlled.ConfigurationRoots))
            throw Denied("The native CLI has no separate owned home, reviewed configuration inventory or file-only authentication binding.");
        // Each call checks the path and every ancestor up to the filesystem root.
        RejectLinks(evidence.CliHomePath);
        RejectLinks(workingDirectory);
        RejectLinks(evidence.ExecutablePath);
        // The executable must come back unchanged from CodexCliLaunchPath.Resolve; a null result
        // becomes "" and fails SamePath. .cmd and .bat are always rejected, and on Windows only
        // .exe passes.
        if (!SamePath(CodexCliLaunchPath.Resolve(evidence.ExecutablePath) ?? "", evidence.ExecutablePath) ||
            evidence.ExecutablePath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
            evidence.ExecutablePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
            (OperatingSystem.IsWindows() && !evidence.ExecutablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            throw Denied("The inspected launch must use the resolved physical executable directly.");
        var auth = Path.Combine(evidence.CliHomePath, "auth.json");
        if (File.Exists(auth)) RejectLinks(auth);
        if (File.Exists(auth) != evidence.AuthenticationFilePresent)
            throw Denied("The reviewed authentication-file presence changed.");
        // The inventory is rebuilt from disk and must match the evidence key for key. The count
        // check catches extra disk entries, and hex digests are compared case-insensitively.
        var inventory = ReadNonSecretInventory(
            evidence.CliHomePath, evidence.ConfigurationInventoryRoots, controlled.NonSecretConfigurationTemplates);
        if (inventory.Count != evidence.NonSecretConfigurationHashes.Count ||
            evidence.NonSecretConfigurationHashes.Any(pair =>
                !inventory.TryGetValue(pair.Key, out var current) ||
                !string.Equals(current, pair.Value, StringComparison.OrdinalIgnoreCase)))
            throw Denied("The reviewed non-secret settings, rules or plugin inventory changed.");
        // The inspected process's report must repeat the evidence, and its hashes are compared
        // against the freshly computed inventory. A missing property denies, and the roots array
        // is compared in order.
        if (!observed.TryGetProperty("cliHomePath", out var home) || !SamePath(home.GetString() ?? "", evidence.CliHomePath) ||
            !observed.TryGetProperty("cliHomeEnvironmentVariable", out var homeVariable) ||
            homeVariable.GetString() != evidence.CliHomeEnvironmentVariable ||
            !observed.TryGetProperty("authenticationStorageMode", out var storage) ||
            storage.GetString() != "file" ||
            !observed.TryGetProperty("authenticationFilePresent", out var present) ||
            present.ValueKind != JsonValueKind.True ||
            !observed.TryGetProperty("configurationInventoryRoots", out var inventoryRoots) ||
            !inventoryRoots.EnumerateArray().Select(item => item.GetString()).SequenceEqual(evidence.ConfigurationInventoryRoots) ||
            !observed.TryGetProperty("nonSecretConfigurationHashes", out var observedInventory) ||
            observedInventory.EnumerateObject().Count() != inventory.Count ||
            observedInventory.EnumerateObject().Any(pair =>
                !inventory.TryGetValue(pair.Name, out var current) ||
                !string.Equals(pair.Value.GetString(), current, StringComparison.OrdinalIgnoreCase)))
            throw Denied("The actual inspected native process did not bind this owned home, settings inventory and authentication mode.");
        // A relative or missing path yields null and is denied below.
        var healthBytes = Path.IsPathFullyQualified(evidence.AuthenticationHealthEvidencePath) &&
            File.Exists(evidence.AuthenticationHealthEvidencePath)
            ? File.ReadAllBytes(evidence.AuthenticationHealthEvidencePath) : null;
        // The lowercase SHA-256 hex must equal the recorded hash, so an edited receipt is rejected
        // before it is parsed.
        if (healthBytes is null ||
            !string.Equals(Convert.ToHexStringLower(SHA256.HashData(healthBytes)),
                evidence.AuthenticationHealthEvidenceSha256, StringComparison.OrdinalIgnoreCase))
            throw Denied("The sanitized authentication health evidence is missing or changed.");
        // The bytes that were hashed are parsed directly, so the content checked is exactly the
        // content hashed and is not read from disk a second time.
        using var health = JsonDocument.Parse(healthBytes);
        var root = health.RootElement;
        // The argv must be FileAuthenticationArguments followed by LoginStatusArguments, exactly.
        // The marker must be one of the provider's markers, compared ordinally. The time may run
        // up to 5 minutes ahead of now and may be no older than maximumAge. Example: with
        // maximumAge of 10 minutes at 12:00, receipts from 11:50 to 12:05 pass.
        if (!root.TryGetProperty("status", out var status) || status.GetString() != "PASS_AUTH_READY" ||
            !root.TryGetProperty("cliHomePath", out var authHome) || !SamePath(authHome.GetString() ?? "", evidence.CliHomePath) ||
            !root.TryGetProperty("authenticationStorageMode", out var authStorage) || authStorage.GetString() != "file" ||
            !root.TryGetProperty("authenticationFilePresent", out var authPresent) || authPresent.ValueKind != JsonValueKind.True ||
            !root.TryGetProperty("authenticatedMode", out var authenticatedMode) ||
            authenticatedMode.GetString() != controlled.AuthenticatedMode ||
            !root.TryGetProperty("provider", out var authProvider) ||
            authProvider.GetString() != evidence.Provider ||
            !root.TryGetProperty("operation", out var authOperation) ||
            authOperation.GetString() != "login-status" ||
            !root.TryGetProperty("workingDirectory", out var authWorkingDirectory) ||
            !SamePath(authWorkingDirectory.GetString() ?? "", workingDirectory) ||
            !root.TryGetProperty("executableSha256", out var authExecutable) ||
            authExecutable.GetString() != evidence.ExecutableSha256 ||
            !root.TryGetProperty("providerPackSha256", out var authPack) ||
            authPack.GetString() != evidence.ProviderPackSha256 ||
            !root.TryGetProperty("exactArgv", out var authArgs) ||
            !authArgs.EnumerateArray().Select(item => item.GetString()).SequenceEqual(
                controlled.FileAuthenticationArguments.Concat(provider.LoginStatusArguments)) ||
            !root.TryGetProperty("authenticatedStatusMarker", out var marker) ||
            !provider.AuthenticatedStatusMarkers.Contains(marker.GetString() ?? "", StringComparer.Ordinal) ||
            !root.TryGetProperty("observedAtUtc", out var observedAt) ||
            !observedAt.TryGetDateTimeOffset(out var observationTime) ||
            observationTime > DateTimeOffset.UtcNow.AddMinutes(5) ||
            observationTime < DateTimeOffset.UtcNow - maximumAge)
            throw Denied("Authentication health has no current owned-home file-mode receipt.");
    }

    /// <summary>
    /// Returns a map from each file's '/'-separated path, relative to the home, to the SHA-256 hex
    /// of its reviewed template. With no templates, any file under a root is denied.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadNonSecretInventory(
        string cliHome, IReadOnlyList<string> roots, IReadOnlyDictionary<string, string>? reviewedTemplates = null)
    {
        // Only top-level entries are checked here: each must be auth.json or equal, ordinally, to
        // one of the roots, so a root such as "rules/a" does not admit a top-level "rules" folder.
        foreach (var entry in Directory.EnumerateFileSystemEntries(cliHome))
        {
            var relative = Path.GetRelativePath(cliHome, entry);
            if (!relative.Equals("auth.json", StringComparison.Ordinal) && !roots.Contains(relative, StringComparer.Ordinal))
                throw Denied("The owned CLI home contains an unexpected load surface.");
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var relativeRoot in roots)
        {
            // Checks each root name before it is used: a blank, rooted or authentication-like name
            // is denied, and so is any name containing "..", including one such as "a..b".
            if (string.IsNullOrWhiteSpace(relativeRoot) || Path.IsPathRooted(relativeRoot) ||
                relativeRoot.Contains("..", StringComparison.Ordinal) || IsAuthenticationName(relativeRoot))
                throw Denied("Only relative reviewed non-secret configuration surfaces may be inventoried.");
            var root = Path.GetFullPath(Path.Combine(cliHome, relativeRoot));
            // Rechecks the normalized path so a root cannot point outside the home.
            if (!IsChild(cliHome, root)) throw Denied("Configuration inventory escaped the owned CLI home.");
            // Absent roots are skipped and add nothing, which leaves the count comparisons in
            // Validate meaningful.
            if (!File.Exists(root) && !Directory.Exists(root)) continue;
            RejectLinks(root);
            // The walk is depth-first with an explicit stack. Every popped entry is link-checked
            // again, and directories only add their children.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                RejectLinks(current);
                if (Directory.Exists(current))
                {
                    foreach (var child in Directory.EnumerateFileSystemEntries(current)) stack.Push(child);
                    continue;
                }
                if (IsAuthenticationName(Path.GetRelativePath(cliHome, current)))
                    throw Denied("Authentication material must never enter a non-secret inventory hash.");
                // Separators are normalized so template keys match on both Windows and Unix.
                var relative = Path.GetRelativePath(cliHome, current).Replace('\\', '/');
                if (reviewedTemplates is null || !reviewedTemplates.TryGetValue(relative, out var template))
                    throw Denied("Unexpected configuration/rule/plugin files have no reviewed non-secret static template.");
                var expectedBytes = Encoding.UTF8.GetBytes(template);
                // The length is checked first so a file of the wrong size is rejected without
                // being read. After the byte comparison the file equals the template, so hashing
                // the template bytes hashes the file.
                if (new FileInfo(current).Length != expectedBytes.Length ||
                    !File.ReadAllBytes(current).AsSpan().SequenceEqual(expectedBytes))
                    throw Denied("Owned CLI configuration differs from its reviewed non-secret static template.");
                result[relative] = Convert.ToHexStringLower(SHA256.HashData(expectedBytes));
            }
        }
        return result;
    }

    /// <summary>
    /// Looks at every path segment, split on both separator kinds and matched case-insensitively.
    /// Example: "plugins/tokenizer.json" counts as authentication material because it contains
    /// "token".
    /// </summary>
    private static bool IsAuthenticationName(string path) => path.Split('/', '\\').Any(part =>
        part.Equals("auth.json", StringComparison.OrdinalIgnoreCase) ||
        part.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
        part.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
        part.Contains("token", StringComparison.OrdinalIgnoreCase) ||
        part.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) ||
        part.EndsWith(".pem", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null or the
    /// same path at the root. Any reparse point on the way denies.
    /// </summary>
    private static void RejectLinks(string path)
    {
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrWhiteSpace(current))
        {
            // File.GetAttributes throws for a path that does not exist, so every path passed here
            // has to exist.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Denied("The physical launch or owned home crosses a filesystem link.");
            var parent = Path.GetDirectoryName(current);
            if (parent is null || parent == current) break;
            current = parent;
        }
    }

    /// <summary>
    /// Strict descendant test: the appended separator keeps /r/app2 from counting as inside /r/app,
    /// and root itself is not its own child. Case is ignored only on Windows, and a relative path
    /// is never a child.
    /// </summary>
    private static bool IsChild(string root, string path) => Path.IsPathFullyQualified(path) &&
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    /// <summary>
    /// Both paths must be fully qualified, so "" or a relative path never matches; trailing
    /// separators are ignored.
    /// </summary>
    private static bool SamePath(string a, string b) => Path.IsPathFullyQualified(a) && Path.IsPathFullyQualified(b) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    /// <summary>
    /// Every denial shares one exception type and message prefix.
    /// </summary>
    private static UnauthorizedAccessException Denied(string reason) => new("Inference admission denied: " + reason);
}
