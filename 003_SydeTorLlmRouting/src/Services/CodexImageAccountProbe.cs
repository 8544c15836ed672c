/*
 * Confirms, before any model job, that a specific local CLI executable is the expected build and
 * that it reports a ChatGPT workspace; it then returns that account's facts. InspectAsync first
 * checks the two authority callbacks. It then has ProbeFiles open and keep handles on the
 * executable, the configuration files and every ancestor directory. It runs the CLI once in
 * inspect-account mode through the injected runner and re-checks the authorities and the held
 * handles after the run. The same ProbeFiles instance is re-verified inside the runner's
 * final-launch callback, so the files that were checked are the files in force at launch.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Services;

/// <summary>The opaque server-side workspace and backend origin proven for an exact CLI.</summary>
public sealed record CodexImageAccountIdentity(string AccountId, string BackendOrigin)
{
    /// <summary>A hash of the account identifier and backend origin.</summary>
    public string ScopeHash => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(AccountId + "\n" + BackendOrigin)));

    /// <summary>
    /// Copy constructor used by with-expressions. It deconstructs the original, so only the two
    /// positional values are copied.
    /// </summary>
    private CodexImageAccountIdentity(CodexImageAccountIdentity original) => (AccountId, BackendOrigin) = original;

    /// <summary>
    /// Accepts the response only when every condition holds: the account type is "chatgpt",
    /// requiresOpenaiAuth is literally true, the account id is 1–200 characters of ASCII letters,
    /// digits, '-' or '_', and the backend origin is an absolute https URI with no user info, query
    /// or fragment. Any other shape throws.
    /// </summary>
    public static CodexImageAccountIdentity Read(JsonElement response)
    {
        if (response.TryGetProperty("account", out var account)
            && account.ValueKind == JsonValueKind.Object
            && account.TryGetProperty("type", out var type)
            && type.GetString() == "chatgpt"
            && response.TryGetProperty("requiresOpenaiAuth", out var required)
            && required.ValueKind == JsonValueKind.True
            && response.TryGetProperty("workspaceRouting", out var routing)
            && routing.ValueKind == JsonValueKind.Object
            && routing.TryGetProperty("chatgptAccountId", out var identifier)
            && identifier.ValueKind == JsonValueKind.String
            && identifier.GetString() is { Length: > 0 and <= 200 } value
            && !value.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '_')
            && routing.TryGetProperty("backendOrigin", out var origin)
            && origin.ValueKind == JsonValueKind.String
            && Uri.TryCreate(origin.GetString(), UriKind.Absolute, out var backend)
            && backend.Scheme == Uri.UriSchemeHttps
            && backend.UserInfo.Length == 0
            && backend.Query.Length == 0
            && backend.Fragment.Length == 0)
        {
            // AbsoluteUri followed by trimming the trailing '/' makes a host-only origin written
            // with or without a final slash produce the same stored value. RequireSame then treats
            // the two as equal.
            return new CodexImageAccountIdentity(value, backend.AbsoluteUri.TrimEnd('/'));
        }
        throw new UnauthorizedAccessException(
            "The selected CLI did not prove its current ChatGPT workspace.");
    }

    public void RequireSame(CodexImageAccountIdentity current)
    {
        // Uses record value equality, which compares both strings ordinally. A different workspace
        // with the same backend, or the same workspace on another backend, both fail this check.
        if (current != this)
        {
            throw new UnauthorizedAccessException(
                "The image CLI belongs to a different current ChatGPT workspace.");
        }
    }
}

/// <summary>Performs the only read-only process allowed before model preflight.</summary>
public sealed class CodexImageAccountProbe
{
    private readonly ISubscriptionCliProcessRunner _runner;
    /// <summary>
    /// Lowercase hex SHA-256 that the executable's bytes must match in ProbeFiles.Acquire.
    /// </summary>
    private readonly string _executableHash;
    /// <summary>
    /// Machine-level policy check that runs at the end of every ProbeFiles.RequireCurrent call.
    /// </summary>
    private readonly Action _machinePolicy;

    public CodexImageAccountProbe(ISubscriptionCliProcessRunner runner)
    {
        _runner = runner;
        _executableHash = "6f267830b029ee25d9339864aa867cd45de9f8fd4c5ea007d2e63c13a0c66d36";
        _machinePolicy = ProbeFiles.RequireMachinePolicy;
    }

    /// <summary>
    /// Chains to the public constructor and then replaces the hash and the policy check. This lets
    /// tests run the probe against another executable and without the registry.
    /// </summary>
    internal CodexImageAccountProbe(ISubscriptionCliProcessRunner runner, string fixtureExecutableHash,
        Action fixtureMachinePolicy)
        : this(runner)
    {
        _executableHash = fixtureExecutableHash;
        _machinePolicy = fixtureMachinePolicy;
    }

    public async Task<CodexImageAccountFacts> InspectAsync(
        string executable, string cliHome, string ownedDirectory,
        Func<CancellationToken, Task> requireCurrentAuthority, Action requireLocalAuthority,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        ArgumentNullException.ThrowIfNull(requireLocalAuthority);
        ct.ThrowIfCancellationRequested();
        // Checks the local authority synchronously, then the async current authority, before any
        // file is opened or any process starts.
        requireLocalAuthority();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Acquire does blocking file and registry work, so it runs on the thread pool. The using
        // declaration releases every held handle when the method returns or throws.
        using var files = await Task.Run(() => ProbeFiles.Acquire(
            executable, cliHome, ownedDirectory, _executableHash, _machinePolicy), ct).ConfigureAwait(false);
        // Only these machine-level variables are passed to the snapshot builder. A variable that
        // is not set is stored as null.
        var templates = new Dictionary<string, string?>();
        foreach (var name in new[]
        {
            "SystemRoot", "WINDIR", "ProgramFiles", "ProgramFiles(x86)", "NUMBER_OF_PROCESSORS",
            "PROCESSOR_ARCHITECTURE"
        })
        {
            templates[name] = Environment.GetEnvironmentVariable(name);
        }
        // ProgramData comes from the special-folder lookup rather than from the environment
        // variable, the same source RequireMachinePolicy uses.
        templates["ProgramData"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var environment = CodexImageJobLaunchPolicy.EnvironmentSnapshot(cliHome, ownedDirectory, templates);
        var protocol = SubscriptionCliImageHostProtocol.Inspect(requireCurrentAuthority);
        var request = new SubscriptionCliProcessRequest(
            executable, CodexImageJobLaunchPolicy.Arguments(CodexImageJobLaunchMode.InspectAccount),
            null, ownedDirectory, TimeSpan.FromSeconds(60), null, "CodexCli",
            SubscriptionCliProcessOperation.AccountMetadata, SubscriptionCliProcessPriority.Foreground, null)
        {
            ImageHostProtocol = protocol,
            ChildEnvironmentSnapshot = environment,
            ValidateFinalLaunch = info =>
            {
                ct.ThrowIfCancellationRequested();
                requireLocalAuthority();
                files.RequireCurrent();
                CodexImageJobLaunchPolicy.ValidatePreparedLaunch(info, executable, cliHome, ownedDirectory,
                    CodexImageJobLaunchMode.InspectAccount, environment);
            }
        };
        var result = await _runner.RunAsync(request, ct).ConfigureAwait(false);
        // The checks are repeated after the process exits, so a change in authority or in the held
        // files during the run still rejects the result.
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        files.RequireCurrent();
        requireLocalAuthority();
        // A zero exit code alone is not enough. Output must be complete, the protocol join must
        // have been accepted, and an account must have been captured.
        if (result.ExitCode != 0 || result.OutputWasTruncated || !protocol.JoinAccepted
            || protocol.Account is not { } account)
        {
            throw new InvalidOperationException(
                "The selected CLI account could not be checked. No model job was started.");
        }
        ct.ThrowIfCancellationRequested();
        return new CodexImageAccountFacts(account, protocol.AccountPlanType);
    }

    /// <summary>
    /// Owns open read handles on probe files and directory handles on their ancestors. While they
    /// are held, RequireCurrent can check that each handle still resolves to its original path with
    /// no filesystem links.
    /// </summary>
    internal sealed class ProbeFiles : IDisposable
    {
        private readonly string _home;
        private readonly string _working;
        private readonly Action _machinePolicy;
        /// <summary>
        /// File streams in the order they were held, each with the path it was opened by.
        /// RequireHandle later compares the handle against that path.
        /// </summary>
        private readonly List<(FileStream Stream, string Path)> _handles = new();
        /// <summary>
        /// Directory handles keyed by full path, compared case-insensitively, so each ancestor is
        /// opened at most once.
        /// </summary>
        private readonly Dictionary<string, SafeFileHandle> _directories = new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        private ProbeFiles(string home, string working, Action machinePolicy)
        {
            _home = home;
            _working = working;
            _machinePolicy = machinePolicy;
        }

        internal static ProbeFiles Acquire(string executable, string home, string working,
            string executableHash, Action machinePolicy)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "This account probe needs an equivalent platform admission adapter.");
            }
            // Relative paths are rejected before GetFullPath could resolve them against the
            // current directory.
            foreach (var path in new[] { executable, home, working })
            {
                if (!Path.IsPathFullyQualified(path))
                {
                    throw new UnauthorizedAccessException(
                        "Only exact host-resolved absolute CLI paths are admitted.");
                }
            }
            var files = new ProbeFiles(Path.GetFullPath(home), Path.GetFullPath(working), machinePolicy);
            try
            {
                // Checks links and machine policy before any handle is opened, and again at the
                // end once all handles are held.
                files.RequireCurrent();
                // Holds the ancestor chains of all three locations first, so the later Hold calls
                // find those directories already held.
                foreach (var directory in new[] { home, working, Path.GetDirectoryName(executable)! })
                {
                    files.HoldAncestors(directory);
                }
                // The hash reads the executable through the held stream, so the bytes checked come
                // from the same handle that stays open for the whole probe.
                if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(files.Hold(executable)))
                    != executableHash)
                {
                    throw new UnauthorizedAccessException("The installed CLI differs from the qualified executable.");
                }
                if (!File.Exists(Path.Combine(home, "config.toml")))
                {
                    throw new UnauthorizedAccessException(
                        "The canonical CLI has no existing configuration to hold during this probe.");
                }
                // Held only so it cannot change during the probe. RequireControlledConfiguration
                // checks its contents later.
                _ = files.Hold(Path.Combine(home, "config.toml"));
                foreach (var policy in new[]
                {
                    Path.Combine(working, "config.toml"),
                    Path.Combine(working, ".codex", "config.toml")
                })
                {
                    // Hold opens without creating, so both project configuration files must
                    // already exist, and each must have zero length.
                    if (files.Hold(policy).Length != 0)
                    {
                        throw new UnauthorizedAccessException(
                            "The owned account-probe project configuration must be empty.");
                    }
                }
                files.RequireCurrent();
                return files;
            }
            catch
            {
                // On any failure, every handle opened so far is released before the exception
                // propagates.
                files.Dispose();
                throw;
            }
        }

        internal void RequireCurrent()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }
            // auth.json is link-checked only when present, because RejectLinks reads attributes
            // and would throw for a missing file.
            RejectLinks(_home);
            RejectLinks(_working);
            var optionalAuth = Path.Combine(_home, "auth.json");
            if (File.Exists(optionalAuth))
            {
                RejectLinks(optionalAuth);
            }
            // Each held file and directory must still resolve to the path it was opened by, with
            // the expected kind and attributes.
            foreach (var (stream, path) in _handles)
            {
                RequireHandle(stream.SafeFileHandle, path, false);
            }
            foreach (var (path, handle) in _directories)
            {
                RequireHandle(handle, path, true);
            }
            _machinePolicy();
        }

        /// <summary>
        /// Compares the home config.toml byte for byte with the expected text. Lines end in CRLF
        /// and there is no final line break, so any edit, including a trailing newline, is
        /// rejected.
        /// </summary>
        internal void RequireControlledConfiguration()
        {
            RequireCurrent();
            var expected = Encoding.UTF8.GetBytes(
                "cli_auth_credentials_store = \"file\"\r\n" +
                "forced_login_method = \"chatgpt\"\r\n" +
                "model_provider = \"openai\"\r\n" +
                "approval_policy = \"never\"\r\n" +
                "sandbox_mode = \"read-only\"\r\n" +
                "web_search = \"disabled\"\r\n" +
                "project_doc_max_bytes = 0\r\n" +
                "allow_login_shell = false\r\n" +
                "[skills]\r\n" +
                "include_instructions = false\r\n" +
                "[skills.bundled]\r\n" +
                "enabled = false\r\n" +
                "[cloud.skills]\r\n" +
                "enabled = false\r\n" +
                "[orchestrator.mcp]\r\n" +
                "enabled = false\r\n" +
                "[memories]\r\n" +
                "generate_memories = false\r\n" +
                "use_memories = false\r\n" +
                "dedicated_tools = false");
            // Single finds the stream opened for the home config.toml and throws if that file was
            // never held or was held twice.
            var configuration = _handles.Single(x => Path.GetFullPath(x.Path)
                .Equals(Path.Combine(_home, "config.toml"), StringComparison.OrdinalIgnoreCase)).Stream;
            // A length mismatch fails before any read. Reading only happens when the sizes already
            // agree.
            if (configuration.Length != expected.Length)
            {
                throw new UnauthorizedAccessException("The controlled CLI configuration changed.");
            }
            var raw = new byte[expected.Length];
            configuration.Position = 0;
            configuration.ReadExactly(raw);
            // The position is reset after the read so that any later reader of this stream starts
            // at the beginning.
            configuration.Position = 0;
            if (!raw.AsSpan().SequenceEqual(expected))
            {
                throw new UnauthorizedAccessException("The controlled CLI configuration changed.");
            }
        }

        /// <summary>
        /// Adds a further owned directory under the same rules, with full verification before and
        /// after it is held.
        /// </summary>
        internal void HoldOwnedDirectory(string path)
        {
            RequireCurrent();
            HoldAncestors(path);
            RequireCurrent();
        }

        /// <summary>
        /// Refuses to continue when machine-wide CLI configuration or requirement files exist under
        /// common application data, or when the machine policy registry key holds any value.
        /// </summary>
        internal static void RequireMachinePolicy()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (var name in new[] { "config.toml", "requirements.toml" })
            {
                if (File.Exists(Path.Combine(programData, "OpenAI", "Codex", name)))
                {
                    throw new UnauthorizedAccessException(
                        "This machine has additional CLI policy that needs qualification before this probe.");
                }
            }
            using var policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Policies\\OpenAI\\Codex", false);
            if (policy is not null && policy.GetValueNames().Length > 0)
            {
                throw new UnauthorizedAccessException(
                    "This machine has additional managed CLI policy that needs qualification.");
            }
        }

        /// <summary>
        /// Holds the file's ancestors, rejects links along its path, then opens it for reading.
        /// Other processes may still read the file while it is held.
        /// </summary>
        private FileStream Hold(string path)
        {
            HoldAncestors(Path.GetDirectoryName(Path.GetFullPath(path))!);
            RejectLinks(path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                RequireHandle(stream.SafeFileHandle, path, false);
                _handles.Add((stream, path));
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Walks from the path up to the root; for example, C:\a\b, then C:\a, then C:\.
        /// Path.GetDirectoryName returns null at the root, which ends the loop. Ancestors already
        /// held are skipped, but the walk still continues upward.
        /// </summary>
        private void HoldAncestors(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current)!)
            {
                if (_directories.ContainsKey(current))
                {
                    continue;
                }
                RejectLinks(current);
                var handle = CreateFileW(current, 0x80, 3, IntPtr.Zero, 3,
                    0x02000000 | 0x00200000, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new IOException("The account-probe directory could not be held.");
                }
                try
                {
                    RequireHandle(handle, current, true);
                    _directories.Add(current, handle);
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Rejects the handle when its final path cannot be read or would not fit the buffer, when
        /// its information cannot be read, when its attributes do not match the expected kind, or,
        /// for a file, when its link count is not exactly 1.
        /// </summary>
        private static void RequireHandle(SafeFileHandle handle, string expected, bool directory)
        {
            var path = new StringBuilder(32768);
            var length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
            if (length == 0 || length >= path.Capacity
                || !GetFileInformationByHandle(handle, out var info)
                || (info.Attributes & 0x400) != 0
                || (directory && (info.Attributes & 0x10) == 0)
                || (!directory && (info.Links != 1 || (info.Attributes & 0x10) != 0)))
            {
                throw new UnauthorizedAccessException(
                    "The account-probe file has no exact regular handle identity.");
            }
            // Removes the extended-length prefix before comparing. For example,
            // \\?\UNC\server\share becomes \\server\share, and \\?\C:\x becomes C:\x.
            var actual = path.ToString();
            if (actual.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                actual = @"\\" + actual[8..];
            }
            else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                actual = actual[4..];
            }
            // The resolved location must equal the expected path, ignoring case. A rename or move
            // of the file or any parent makes this check throw.
            if (!Path.GetFullPath(actual).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(
                    "The account-probe file or its parent changed location.");
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length,
            uint flags);

        /// <summary>
        /// Sequential layout mirrors the structure that GetFileInformationByHandle fills, so field
        /// order and sizes must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Information
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out Information info);
        /// <summary>
        /// Checks the path itself and every ancestor up to the root. File.GetAttributes throws for
        /// a missing entry, so the path must exist.
        /// </summary>
        private static void RejectLinks(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new UnauthorizedAccessException("The exact CLI admission cannot cross filesystem links.");
                }
            }
        }

        /// <summary>
        /// Can be called more than once. File streams are closed in reverse of the order they were
        /// held, then the directory handles are closed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (var held in _handles.AsEnumerable().Reverse())
            {
                held.Stream.Dispose();
            }
            foreach (var directory in _directories.Values.Reverse())
            {
                directory.Dispose();
            }
        }
    }
}
