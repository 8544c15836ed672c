/*
 * Rewrites a ProcessStartInfo so a .cmd or .bat file runs through cmd.exe. Its path and arguments
 * are passed in freshly named environment variables instead of being spliced into the command
 * line. Each value is checked first, then the /c command both clears those variables and expands
 * them into quoted arguments.
 */
using System.Diagnostics;
using System.Text;

namespace SydeTor.LlmRouting.Services;

/// <summary>Uses a Windows batch launcher without exposing "/c" to CreateProcess option parsing.</summary>
public static class WindowsBatchLaunch
{
    /// <summary>
    /// This is always false off Windows, whatever the extension.
    /// </summary>
    public static bool IsBatchFile(string fileName) => OperatingSystem.IsWindows() &&
        (fileName.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
         fileName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));

    public static void Configure(ProcessStartInfo startInfo, string batchFile, IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(batchFile);
        ArgumentNullException.ThrowIfNull(arguments);
        ValidateBatchValue(batchFile, nameof(batchFile));
        foreach (var argument in arguments)
            ValidateBatchValue(argument, nameof(arguments));

        startInfo.FileName = Environment.GetEnvironmentVariable("ComSpec") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        startInfo.ArgumentList.Clear();
        // The GUID prefix gives each launch its own variable names.
        var prefix = $"SYDETOR_CLI_BATCH_{Guid.NewGuid():N}";
        var executableVariable = prefix + "_EXE";
        startInfo.Environment[executableVariable] = batchFile;
        var variables = new List<string> { executableVariable };
        for (var i = 0; i < arguments.Count; i++)
        {
            var variable = $"{prefix}_ARG_{i}";
            startInfo.Environment[variable] = arguments[i];
            variables.Add(variable);
        }

        // For ["serve"] the command reads set "P_EXE=" & set "P_ARG_0=" & "%P_EXE%" "%P_ARG_0%",
        // where P is the prefix. Cmd expands the %...% references when it parses the line, before
        // the set commands clear the variables.
        var command = new StringBuilder();
        foreach (var variable in variables)
            command.Append($"set \"{variable}=\" & ");
        command.Append($"\"%{executableVariable}%\"");
        for (var i = 0; i < arguments.Count; i++)
            command.Append($" \"%{prefix}_ARG_{i}%\"");

        // /d skips AutoRun commands, /v:off disables delayed expansion, and /s makes cmd strip
        // only the outer quotes around the command.
        startInfo.Arguments = $"/d /v:off /s /c \"{command}\"";
    }

    private static void ValidateBatchValue(string value, string parameterName)
    {
        // Once a value is expanded into the command line, these characters could end its quoted
        // argument or start a new expansion.
        if (value.IndexOfAny(['\0', '\r', '\n', '"', '%']) >= 0)
        {
            throw new ArgumentException(
                "Windows batch-backed CLI paths and arguments cannot contain quotes, percent signs, or line breaks.",
                parameterName);
        }
    }
}
