/*
 * Builds the exact argument list, configuration text and child environment for launching the image
 * CLI, then rechecks a prepared ProcessStartInfo against them. Arguments expands the
 * disabled-feature list and adds mode-specific flags and subcommands. EnvironmentSnapshot keeps a
 * small allow-list of OS variables and overwrites the home, temp, remote-control and locale
 * entries. ValidatePreparedLaunch first requires the admitted environment to equal the snapshot
 * rebuilt from itself. It then requires the start info to match the executable, working directory,
 * argument list and that environment exactly, and throws UnauthorizedAccessException on any
 * difference.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.LlmRouting.Services;

// Exact expected child environment and command construction for image generation.
public static class CodexImageJobLaunchPolicy
{
    /// <summary>
    /// Only keys in this case-insensitive allow-list pass from the supplied environment into the
    /// snapshot; every other variable is dropped.
    /// </summary>
    private static readonly FrozenSet<string> OperatingSystemVariables =
        new[] { "SystemRoot", "WINDIR", "ProgramData", "ProgramFiles", "ProgramFiles(x86)", "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE" }
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry becomes a "--disable &lt;name&gt;" pair in Arguments, in this order, and launches
    /// are compared with SequenceEqual, so the order is part of the expected command.
    /// </summary>
    public static IReadOnlyList<string> DisabledFeatures { get; } = Array.AsReadOnly(
        [
            "apps", "browser_annotation_api", "browser_use", "browser_use_external",
            "browser_use_full_cdp_access", "computer_use", "hooks", "code_mode",
            "code_mode_host", "code_mode_only", "shell_tool", "unified_exec",
            "shell_snapshot", "tool_call_mcp_elicitation", "mcp_2026_07_28",
            "plugins", "remote_plugin", "plugin_sharing", "multi_agent",
            "multi_agent_v2", "multi_agent_v2_dynamic_tools", "standalone_web_search",
            "view_image", "workspace_dependencies", "skill_mcp_dependency_install",
            "skill_search", "tool_suggest", "in_app_browser", "in_app_local_automation",
            "in_app_chat", "in_app_voice", "in_app_dictation", "in_app_updates",
            "auth_elicitation", "request_permissions_tool", "realtime_conversation",
            "goals", "memories", "external_agent_memory_import",
            "multi_env_copy_file", "agent_message_board", "unbounded_connection_retries",
            "local_thread_store_compression", "background_paginated_rollout_migration",
        ]);
    public const string QualifiedVersion = "0.164.0";
    public const string QualifiedExecutableSha256 = "6f267830b029ee25d9339864aa867cd45de9f8fd4c5ea007d2e63c13a0c66d36";
    public const string RemoteControlDisabledEnvironmentVariable = "CODEX_INTERNAL_APP_SERVER_REMOTE_CONTROL_DISABLED";
    /// <summary>
    /// For Generate, the result is the disable pairs, then "--enable image_generation", the two
    /// login -c overrides, "-c project_root_markers=[]", and then "app-server --stdio
    /// --strict-config". InspectAccount instead disables image_generation, omits the login
    /// overrides and ends with "login".
    /// </summary>
    public static IReadOnlyList<string> Arguments(CodexImageJobLaunchMode mode)
    {
        // Rejects integers cast to the enum, so an undefined value cannot fall into the app-server
        // branch.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        var values = new List<string>();
        foreach (var feature in DisabledFeatures) { values.Add("--disable"); values.Add(feature); }
        values.Add(mode == CodexImageJobLaunchMode.Generate ? "--enable" : "--disable");
        values.Add("image_generation");
        if (mode != CodexImageJobLaunchMode.InspectAccount)
            values.AddRange(["-c", "forced_login_method=\"chatgpt\"", "-c", "cli_auth_credentials_store=\"file\""]);
        values.AddRange(["-c", "project_root_markers=[]"]);
        values.AddRange(mode == CodexImageJobLaunchMode.InspectAccount ? ["login"] : ["app-server", "--stdio", "--strict-config"]);
        return values.AsReadOnly();
    }
    /// <summary>
    /// ConfigurationSha256 hashes this literal text, so any edit here, including whitespace or key
    /// order, changes that hash.
    /// </summary>
    public const string Configuration = """
cli_auth_credentials_store = "file"
forced_login_method = "chatgpt"
model_provider = "openai"
approval_policy = "never"
sandbox_mode = "read-only"
web_search = "disabled"
project_doc_max_bytes = 0
allow_login_shell = false
[skills]
include_instructions = false
[skills.bundled]
enabled = false
[cloud.skills]
enabled = false
[orchestrator.mcp]
enabled = false
[memories]
generate_memories = false
use_memories = false
dedicated_tools = false
""";
    /// <summary>
    /// Gives the lowercase hex SHA-256 of the UTF-8 bytes of Configuration, recomputed on each
    /// access.
    /// </summary>
    public static string ConfigurationSha256 => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Configuration)));
    public static void ValidatePreparedLaunch(
        ProcessStartInfo info,
        string executable,
        string home,
        string jobDirectory,
        CodexImageJobLaunchMode mode,
        IReadOnlyDictionary<string, string> admittedEnvironment)
    {
        // Runs before the start-info checks, so an admitted environment that differs from its own
        // snapshot is refused even if info copies it exactly.
        RequireEnvironment(admittedEnvironment, home, jobDirectory);
        // Arguments must be empty because only ArgumentList is compared. The count check plus the
        // per-key lookup make the environment equal exactly, with no extra keys. CODEX_HOME is
        // also compared through SamePath against home.
        if (info.UseShellExecute
            || info.Arguments.Length != 0
            || !SamePath(info.FileName, executable)
            || !SamePath(info.WorkingDirectory, jobDirectory)
            || !info.ArgumentList.SequenceEqual(Arguments(mode))
            || info.Environment.Count != admittedEnvironment.Count
            || admittedEnvironment.Any(pair => !info.Environment.TryGetValue(pair.Key, out var existing) || existing != pair.Value)
            || !info.Environment.TryGetValue("CODEX_HOME", out var codexHome) || !SamePath(codexHome, home))
            throw new UnauthorizedAccessException("The image CLI launch changed after admission.");
    }
    public static IReadOnlyDictionary<string, string> EnvironmentSnapshot(string home, string jobDirectory, IReadOnlyDictionary<string, string> operatingSystemEnvironment)
    {
        // Normalizing both paths lets relative inputs yield the same values that
        // RequireEnvironment compares against.
        home = Path.GetFullPath(home);
        jobDirectory = Path.GetFullPath(jobDirectory);
        var snapshot = operatingSystemEnvironment
            .Where(pair => OperatingSystemVariables.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // These keys are written after filtering, so their values always come from home and never
        // from the OS input.
        foreach (var key in new[] { "HOME", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "CODEX_HOME" }) snapshot[key] = home;
        // For example, jobDirectory "/jobs/a" sets TEMP, TMP and TMPDIR to "/jobs/a/tmp".
        foreach (var key in new[] { "TEMP", "TMP", "TMPDIR" }) snapshot[key] = Path.Combine(jobDirectory, "tmp");
        snapshot[RemoteControlDisabledEnvironmentVariable] = "1";
        snapshot["LANG"] = "C.UTF-8";
        return snapshot.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
    private static void RequireEnvironment(IReadOnlyDictionary<string, string> environment, string home, string directory)
    {
        // Because allowed OS keys pass through unchanged, equality holds only when the environment
        // has no keys outside the snapshot and its home, temp, flag and LANG entries equal what
        // the snapshot writes.
        var expected = EnvironmentSnapshot(home, directory, environment);
        if (expected.Count != environment.Count || expected.Any(pair => !environment.TryGetValue(pair.Key, out var existing) || existing != pair.Value))
            throw new UnauthorizedAccessException("The image CLI environment is not the exact bounded owned-home environment.");
    }
    /// <summary>
    /// Trailing separators are trimmed, so "C:\job\" equals "C:\job". The comparison ignores case
    /// only on Windows, and a null left path gives false.
    /// </summary>
    private static bool SamePath(string? left, string right) =>
        left is not null && right is not null &&
        Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
