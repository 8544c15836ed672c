namespace SydeTor.Agent.Git;

/// <summary>
/// How the coding service runs git against a repository it did not write: with an environment
/// that cannot redirect git to another repository, configuration or helper program, never
/// prompting, and with repository-configured filter and diff drivers switched off so that
/// staging, status and diff never run a program named by the repository's configuration.
/// </summary>
public static class GitInvocation
{
    /// <summary>Variables that point git at another repository, configuration or helper program.</summary>
    private static readonly string[] RedirectingVariables =
    [
        "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES",
        "GIT_COMMON_DIR", "GIT_NAMESPACE", "GIT_CONFIG", "GIT_CONFIG_GLOBAL", "GIT_CONFIG_SYSTEM",
        "GIT_CONFIG_PARAMETERS", "GIT_CONFIG_COUNT", "GIT_EXEC_PATH", "GIT_EXTERNAL_DIFF", "GIT_SSH",
        "GIT_SSH_COMMAND", "GIT_ASKPASS", "SSH_ASKPASS", "GIT_EDITOR", "GIT_SEQUENCE_EDITOR", "GIT_PAGER",
        "GIT_TRACE", "GIT_TRACE2", "GIT_TRACE2_EVENT", "GIT_TRACE2_PERF",
    ];

    /// <summary>Subcommands that can run a filter (clean/smudge/process) or diff (textconv/command) driver.</summary>
    private static readonly HashSet<string> DriverCommands = new(StringComparer.Ordinal)
    {
        "add", "commit", "status", "diff", "show", "log", "worktree", "checkout", "switch", "restore",
        "reset", "stash", "merge", "rebase", "cherry-pick", "revert", "apply", "am", "grep", "blame",
    };

    /// <summary>Subcommands whose output can pass through an external diff or textconv driver.</summary>
    private static readonly HashSet<string> DiffCommands = new(StringComparer.Ordinal) { "diff", "show", "log" };

    /// <summary>
    /// Lists the names of every filter and diff driver setting in effect for the repository.
    /// <c>git config --get-regexp</c> exits 1 when nothing matches.
    /// </summary>
    public static IReadOnlyList<string> RepositoryDriverQuery { get; } =
    [
        "config", "--null", "--name-only", "--get-regexp",
        @"^(filter|diff)\..+\.(clean|smudge|process|required|textconv|cachetextconv|command)$",
    ];

    /// <summary>
    /// The environment changes for one git run: every redirecting variable removed (null), no
    /// terminal prompt, and then the caller's own entries.
    /// </summary>
    public static IReadOnlyDictionary<string, string?> EnvironmentChanges(IReadOnlyDictionary<string, string?>? additional)
    {
        var changes = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var name in RedirectingVariables) changes[name] = null;
        changes["GIT_TERMINAL_PROMPT"] = "0";
        changes["GCM_INTERACTIVE"] = "never";
        if (additional is not null)
            foreach (var (name, value) in additional) changes[name] = value;
        return changes;
    }

    /// <summary>Applies <see cref="EnvironmentChanges"/> to a child's environment block.</summary>
    public static void ScrubEnvironment(IDictionary<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        foreach (var (name, value) in EnvironmentChanges(null))
        {
            // Windows variable names are case-insensitive, so every spelling is removed.
            foreach (var key in environment.Keys.Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToArray())
                environment.Remove(key);
            if (value is not null) environment[name] = value;
        }
    }

    /// <summary>True when the git arguments name a subcommand that can run a repository driver.</summary>
    public static bool RunsRepositoryDrivers(IReadOnlyList<string> arguments)
        => Subcommand(arguments) is { } command && DriverCommands.Contains(command);

    /// <summary>
    /// One <c>-c name=</c> override for each driver program the query found, so git runs none of
    /// them; filters are also made optional so a disabled filter is not an error. Driver names
    /// that cannot be passed safely on the command line are refused.
    /// </summary>
    public static IReadOnlyList<string> RepositoryDriverOverrides(string queryOutput, string workingDirectory)
    {
        var overrides = new List<string>();
        foreach (var raw in (queryOutput ?? "").Split(['\0', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var name = raw.Trim();
            if (name.Length == 0) continue;
            var first = name.IndexOf('.');
            var last = name.LastIndexOf('.');
            var section = first < 0 ? "" : name[..first].ToLowerInvariant();
            var driver = first < 0 || last <= first ? "" : name[(first + 1)..last];
            if (section is not ("filter" or "diff") || driver.Length == 0 || driver.Length > 200
                || driver.Any(c => char.IsControl(c) || c == '='))
                throw new GitConfigurationRefusedException(
                    $"The repository at '{workingDirectory}' configures a filter or diff driver that cannot be safely disabled, so git was not run.");
            string[] keys = section == "filter"
                ? ["clean=", "smudge=", "process=", "required=false"]
                : ["textconv=", "command=", "cachetextconv=false"];
            foreach (var key in keys)
            {
                var setting = $"{section}.{driver}.{key}";
                if (!overrides.Contains(setting, StringComparer.Ordinal)) overrides.Add(setting);
            }
        }
        return overrides;
    }

    /// <summary>
    /// The final argument list: the driver overrides as leading <c>-c</c> options (git accepts
    /// them only before the subcommand), then the arguments; diff-producing commands also get
    /// <c>--no-ext-diff --no-textconv</c>.
    /// </summary>
    public static IReadOnlyList<string> Arguments(IReadOnlyList<string> arguments, IReadOnlyList<string>? driverOverrides)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var result = new List<string>();
        foreach (var setting in driverOverrides ?? []) { result.Add("-c"); result.Add(setting); }
        var index = SubcommandIndex(arguments);
        for (var i = 0; i < arguments.Count; i++)
        {
            result.Add(arguments[i]);
            if (i == index && DiffCommands.Contains(arguments[i]))
            {
                result.Add("--no-ext-diff");
                result.Add("--no-textconv");
            }
        }
        return result;
    }

    private static string? Subcommand(IReadOnlyList<string> arguments)
        => SubcommandIndex(arguments) is var index and >= 0 ? arguments[index] : null;

    /// <summary>Skips leading global options, including each <c>-c name=value</c> pair.</summary>
    private static int SubcommandIndex(IReadOnlyList<string> arguments)
    {
        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            if (argument is "-c" or "-C") { i++; continue; }
            if (argument.StartsWith('-')) continue;
            return i;
        }
        return -1;
    }
}
