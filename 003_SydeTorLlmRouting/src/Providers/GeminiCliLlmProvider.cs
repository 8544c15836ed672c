/*
 * Routes requests through the Gemini CLI. The prompt goes in on standard input, the tool answers
 * with one JSON object ({"response": ..., "stats": ...}) on standard output, and an "error" object
 * there fails the call. Sign-in is the CLI's cached Google account session.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Infrastructure;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Providers;

public sealed class GeminiCliLlmProvider : SubscriptionCliLlmProviderBase
{
    /// <summary>
    /// The null-forgiving operator assumes the GeminiCli pack carries a subscription CLI section.
    /// That section supplies the command name and built-in models below and is passed to
    /// StandardInputRequest.
    /// </summary>
    private static readonly SubscriptionCliProviderPack CliPack = ProviderPackCatalog.GetRequired("GeminiCli").SubscriptionCli!;

    /// <summary>
    /// Kept for ExecutableOptions, which reads the GeminiCli entry of these options.
    /// </summary>
    private readonly IOptions<SubscriptionCliProviderOptions> _options;

    public GeminiCliLlmProvider(
        IOptions<SubscriptionCliProviderOptions> options,
        ISubscriptionCliProcessRunner runner,
        ILogger<GeminiCliLlmProvider> logger,
        IProviderReadinessStore? readinessStore = null)
        : base(options, runner, logger, readinessStore)
    {
        _options = options;
    }

    public override string ProviderName => "GeminiCli";
    protected override string CommandName => CliPack.Command;
    protected override SubscriptionCliExecutableOptions ExecutableOptions => _options.Value.GeminiCli;
    protected override IReadOnlyList<string> BuiltInModels => CliPack.BuiltInModels;

    /// <summary>The CLI keeps its Google sign-in in oauth_creds.json under GEMINI_CLI_HOME, else the user's home, in .gemini.</summary>
    protected override (bool Available, string Detail) ProbeSubscriptionSessionWithoutCli()
    {
        var home = Environment.GetEnvironmentVariable("GEMINI_CLI_HOME");
        // A blank or whitespace-only GEMINI_CLI_HOME counts as unset; either way the .gemini
        // folder is joined under the chosen root.
        if (string.IsNullOrWhiteSpace(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Trim drops stray spaces from the variable's value, and only the file's presence is
        // checked, not whether the session in it is still valid.
        return File.Exists(Path.Combine(home.Trim(), ".gemini", "oauth_creds.json"))
            ? (true, "Gemini CLI has a cached Google account session.")
            : (false, "Gemini CLI has no cached sign-in (~/.gemini/oauth_creds.json). Run `gemini` in a terminal and sign in with your Google account.");
    }

    /// <summary>
    /// No placeholders are substituted here; the request is exactly what StandardInputRequest
    /// builds from the pack.
    /// </summary>
    protected override SubscriptionCliProcessRequest BuildRequest(
        string executable,
        string prompt,
        string routerModel,
        string normalizedCliModel,
        Dictionary<string, object?>? executionSettings)
        => StandardInputRequest(CliPack, executable, prompt, routerModel, normalizedCliModel, executionSettings);

    protected override string? CheckStructuredError(SubscriptionCliProcessRequest request, SubscriptionCliProcessResult result)
    {
        using var document = ReadJson(result.StandardOutput);
        // Output with no JSON object, or an object without an error property, returns null,
        // meaning no error was found.
        if (document is null || !document.RootElement.TryGetProperty("error", out var error)) return null;
        // An error object yields its message; any other error value goes through ToString, so
        // {"error":"quota"} gives quota and an object without a message gives its raw JSON.
        var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var text) ? text.GetString() : error.ToString();
        // A blank message falls back to a fixed text so the failure still reads as something.
        return string.IsNullOrWhiteSpace(message) ? "Gemini CLI returned an error." : message.Trim();
    }

    protected override Task<string?> ExtractContentAsync(SubscriptionCliProcessRequest request, SubscriptionCliProcessResult result)
    {
        using var document = ReadJson(result.StandardOutput);
        // Only a string response is taken, trimmed; a missing or non-string response, or output
        // with no JSON object, falls through to the base class's extraction.
        return document is not null && document.RootElement.TryGetProperty("response", out var response) && response.ValueKind == JsonValueKind.String
            ? Task.FromResult<string?>(response.GetString()!.Trim())
            : base.ExtractContentAsync(request, result);
    }

    /// <summary>Sums the prompt, candidate and cached token counts of every model under stats.models.</summary>
    protected override ChatUsage? ReadReportedUsage(SubscriptionCliProcessResult result)
    {
        using var document = ReadJson(result.StandardOutput);
        if (document is null || !document.RootElement.TryGetProperty("stats", out var stats) || stats.ValueKind != JsonValueKind.Object
            || !stats.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Object)
            return null;
        // The counts start at zero, so a stats.models object with no usable entries still yields a
        // ChatUsage of zeros rather than null.
        int input = 0, output = 0, cached = 0;
        foreach (var model in models.EnumerateObject())
        {
            if (!model.Value.TryGetProperty("tokens", out var tokens) || tokens.ValueKind != JsonValueKind.Object) continue;
            // Example: models {a:{tokens:{prompt:100,candidates:20}},
            // b:{tokens:{prompt:50,cached:30}}} give input 150, output 20 and cached 30.
            input += Count(tokens, "prompt");
            output += Count(tokens, "candidates");
            cached += Count(tokens, "cached");
        }

        return new ChatUsage(input, output) { CachedInputTokens = cached };
    }

    /// <summary>
    /// Missing, non-numeric, fractional, out-of-range or non-positive counts all read as 0, so one
    /// bad field never fails the whole usage.
    /// </summary>
    private static int Count(JsonElement tokens, string name)
        => tokens.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count > 0 ? count : 0;

    /// <summary>The JSON object in the output, from its first '{' to its last '}', so lines the CLI prints around it are ignored.</summary>
    private static JsonDocument? ReadJson(string output)
    {
        // Example: "Loaded cached credentials.\n{"response":"hi"}" is sliced from the brace to the
        // end; output with no '{', or with a '}' only before it, gives null.
        var start = output.IndexOf('{');
        var end = output.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            // The caller owns the returned document and must dispose it; each reader above does so
            // with using, and each parses standard output again on its own.
            var document = JsonDocument.Parse(output[start..(end + 1)]);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
        }
        catch (JsonException)
        {
        }

        // Text that does not parse, such as two objects with prose between them, ends here as
        // null.
        return null;
    }
}
