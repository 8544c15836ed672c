/*
 * Turns a batch-file launch into a cmd.exe invocation whose command line holds only generated
 * environment-variable names, while the script path and arguments sit as values in the
 * ProcessStartInfo environment. Configure and ConfigureInteractiveConsole both go through
 * ConfigureCore, which validates values, picks a fresh prefix, builds and length-checks the
 * command, then writes the start info. MatchesConfiguredLaunch recovers the prefix from a start
 * info, rebuilds the command and compares it and the environment values with an expected script
 * and argument list.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.Services;

public static class WindowsBatchLaunch
{
    /// <summary>
    /// Returns false on every non-Windows platform whatever the extension; the suffix test ignores
    /// case.
    /// </summary>
    public static bool IsBatchFile(string fileName) => OperatingSystem.IsWindows()
        && (fileName.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));

    public static void Configure(
        ProcessStartInfo startInfo,
        string batchFile,
        IReadOnlyList<string> arguments)
    {
        ConfigureCore(startInfo, batchFile, arguments, interactiveConsole: false);
    }

    internal static void ConfigureInteractiveConsole(
        ProcessStartInfo startInfo,
        string executablePath,
        IReadOnlyList<string> arguments)
    {
        ConfigureCore(startInfo, executablePath, arguments, interactiveConsole: true);
    }

    private static void ConfigureCore(
        ProcessStartInfo startInfo,
        string targetPath,
        IReadOnlyList<string> arguments,
        bool interactiveConsole)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(arguments);

        ValidateBatchValue(targetPath, nameof(targetPath));
        foreach (var argument in arguments)
        {
            ValidateBatchValue(argument, nameof(arguments));
        }

        string executionPrefix;
        List<string> variables;
        do
        {
            // The prefix takes 16 lowercase hex digits of a new GUID, and the loop draws again
            // whenever any derived name already exists in the start info's environment, so no
            // caller variable is overwritten.
            executionPrefix = "SCB" + Guid.NewGuid().ToString("N")[..16];
            variables =
            [
                executionPrefix + "_E",
                .. Enumerable.Range(0, arguments.Count)
                    .Select(index => executionPrefix + "_A" + index.ToString("x"))
            ];
        }
        while (variables.Any(startInfo.Environment.ContainsKey));

        var executableVariable = variables[0];
        var command = new StringBuilder();
        foreach (var variable in variables)
        {
            // Because cmd expands %...% across the whole line before running it and delayed
            // expansion is off, the values are substituted first and these set commands then clear
            // the variables before the target starts.
            command.Append($"set \"{variable}=\" & ");
        }

        command.Append($"\"%{executableVariable}%\"");
        for (var index = 0; index < arguments.Count; index++)
        {
            command.Append($" \"%{variables[index + 1]}%\"");
        }

        // nativeCommandLength estimates the line after expansion: each value plus its two quotes,
        // and a separating space for arguments; a target of 8 characters with arguments "a" and
        // "bc" adds 10 + 4 + 5 = 19 to the set prefixes.
        var setupLength = variables.Sum(variable => $"set \"{variable}=\" & ".Length);
        var nativeCommandLength = setupLength + targetPath.Length + 2
            + arguments.Sum(argument => argument.Length + 3L);
        if (command.Length + 22 > 8191 || nativeCommandLength + 22 > 8191)
        {
            throw new ArgumentException(
                "This batch-backed CLI invocation exceeds the Windows command limit. Select the CLI's native executable or reduce its arguments without removing required controls.",
                nameof(arguments));
        }

        startInfo.FileName = Environment.GetEnvironmentVariable("ComSpec")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = !interactiveConsole;
        // ArgumentList is emptied because the command goes in Arguments, and Process.Start rejects
        // a start info that uses both.
        startInfo.ArgumentList.Clear();
        startInfo.Environment[executableVariable] = targetPath;
        for (var index = 0; index < arguments.Count; index++)
        {
            startInfo.Environment[variables[index + 1]] = arguments[index];
        }

        var commandSwitch = interactiveConsole ? "/k" : "/c";
        // /d skips AutoRun commands and /s makes cmd strip only the outermost pair of quotes,
        // leaving the quoted %...% tokens intact.
        startInfo.Arguments = $"/d /v:off /s {commandSwitch} \"{command}\"";
    }

    private static void ValidateBatchValue(string value, string parameterName)
    {
        // A quote in a value would end its surrounding quotes once expanded and a line break would
        // split the command; this runs before startInfo is changed.
        if (value.IndexOfAny(['\0', '\r', '\n', '"', '%']) >= 0)
        {
            throw new ArgumentException(
                "Windows batch-backed CLI paths and arguments cannot contain quotes, percent signs, or line breaks.",
                parameterName);
        }
    }

    internal static bool MatchesConfiguredLaunch(
        ProcessStartInfo info,
        string batchFile,
        IReadOnlyList<string> arguments)
    {
        var comSpec = Environment.GetEnvironmentVariable("ComSpec")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        if (!string.Equals(info.FileName, comSpec, StringComparison.OrdinalIgnoreCase)
            || info.ArgumentList.Count != 0)
        {
            return false;
        }

        // Only the /c form matches, so a start info built by ConfigureInteractiveConsole is never
        // accepted.
        var prefixMatch = Regex.Match(
            info.Arguments,
            @"^/d /v:off /s /c \""set \""(SCB[0-9a-f]{16})_E=\"" & ",
            RegexOptions.CultureInvariant);
        if (!prefixMatch.Success)
        {
            return false;
        }

        var prefix = prefixMatch.Groups[1].Value;
        string[] variables =
        [
            prefix + "_E",
            .. Enumerable.Range(0, arguments.Count)
                .Select(i => prefix + "_A" + i.ToString("x"))
        ];
        string[] expectedValues = [batchFile, .. arguments];
        for (var index = 0; index < variables.Length; index++)
        {
            if (!info.Environment.TryGetValue(variables[index], out var actualValue)
                || actualValue != expectedValues[index])
            {
                return false;
            }
        }

        var expectedArguments =
            $"{string.Concat(variables.Select(v => "set \"" + v + "=\" & "))}\"%{variables[0]}%\"" +
            $"{string.Concat(variables.Skip(1).Select(v => " \"%" + v + "%\""))}";
        // Comparing the whole rebuilt string rejects any extra command text or variables beyond
        // the expected ones.
        return info.Arguments == "/d /v:off /s /c \"" + expectedArguments + "\"";
    }
}
