/*
 * Runs the Grok Build CLI as a subscription-backed model route, supplying the command, options,
 * model list and output parsing that SubscriptionCliLlmProviderBase works with.
 * GetModelCatalogAsync runs the CLI's `models` command and parses its output. It stores the
 * discovered slugs, which AdditionalKnownModels then exposes with the pack's model prefix.
 * BuildRequest writes each prompt to its own file and puts that path into the pack's inference
 * arguments. CheckStructuredError, ExtractContentAsync and ReadReportedUsage all read a finished
 * result the same way: the text from the first '{' to the last '}' is parsed as one JSON object.
 */
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Infrastructure;
using SydeTor.LlmRouting.ProviderPacks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.LlmRouting.Providers;

public sealed class GrokCliLlmProvider : SubscriptionCliLlmProviderBase
{
    /// <summary>
    /// Both pack fields are loaded once, when the type is first used; CliPack asserts with ! that
    /// the GrokCli pack has a SubscriptionCli section.
    /// </summary>
    private static readonly ProviderPackDocument Pack = ProviderPackCatalog.GetRequired("GrokCli");
    private static readonly SubscriptionCliProviderPack CliPack = Pack.SubscriptionCli!;

    private readonly IOptions<SubscriptionCliProviderOptions> _options;
    private readonly Func<(bool Available, string Detail)> _subscriptionSessionProbe;
    /// <summary>
    /// The whole list is replaced, never changed in place: Volatile.Write publishes a new list and
    /// Volatile.Read takes one, so a reader sees either the old list or the new one. The list stays
    /// empty until a discovery run parses at least one slug.
    /// </summary>
    private IReadOnlyList<string> _discoveredModelSlugs = Array.Empty<string>();

    public GrokCliLlmProvider(
        IOptions<SubscriptionCliProviderOptions> options,
        ISubscriptionCliProcessRunner runner,
        ILogger<GrokCliLlmProvider> logger,
        Func<(bool Available, string Detail)>? subscriptionSessionProbe = null,
        IProviderReadinessStore? readinessStore = null)
        : base(options, runner, logger, readinessStore)
    {
        _options = options;
        // When no probe is injected, GrokCliAuthProbe.Probe is used.
        _subscriptionSessionProbe = subscriptionSessionProbe ?? (() => GrokCliAuthProbe.Probe());
    }

    public override string ProviderName => "GrokCli";

    protected override string CommandName => CliPack.Command;

    protected override SubscriptionCliExecutableOptions ExecutableOptions => _options.Value.GrokCli;

    protected override (bool Available, string Detail) ProbeSubscriptionSessionWithoutCli()
        => _subscriptionSessionProbe();

    protected override IReadOnlyList<string> BuiltInModels => CliPack.BuiltInModels;

    /// <summary>
    /// Each discovered slug becomes a model id of the form prefix + ":" + slug, the same shape
    /// ParseModelCatalog gives catalog entries.
    /// </summary>
    protected override IEnumerable<string> AdditionalKnownModels
        => Volatile.Read(ref _discoveredModelSlugs)
            .Select(slug => Pack.ModelPrefix + ":" + slug);

    public override async Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken cancellationToken = default)
    {
        if (!ExecutableOptions.Enabled)
        {
            throw new InvalidOperationException("This CLI route is disabled.");
        }

        // A null Executable in the result means no usable executable was found, and Detail carries
        // the reason that is thrown below.
        var resolved = await ResolveAuthenticatedExecutableAsync(
            forModelDiscovery: true,
            priority: SubscriptionCliProcessPriority.Foreground,
            cancellationToken,
            bypassReadinessCooldown: true).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (resolved.Executable is null)
        {
            throw new InvalidOperationException(resolved.Detail);
        }

        // Runs `models` in the temp directory with a 15-second limit, at foreground priority and
        // tagged as model discovery.
        var request = new SubscriptionCliProcessRequest(
            resolved.Executable,
            new[] { "models" },
            null,
            Path.GetTempPath(),
            TimeSpan.FromSeconds(15),
            null,
            ProviderName,
            SubscriptionCliProcessOperation.ModelDiscovery,
            priority: SubscriptionCliProcessPriority.Foreground);
        var result = await ProcessRunner.RunAsync(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Truncated output is rejected before parsing, so a partial list can never replace the
        // cached slugs.
        if (result.OutputWasTruncated)
        {
            throw new InvalidDataException("The Grok Build CLI model catalog was incomplete.");
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                "Grok Build CLI (`grok`) did not return a model catalog. Run `grok login` to verify sign-in.");
        }

        var catalog = ParseModelCatalog(result.StandardOutput, Pack.ModelPrefix, out var slugs);
        // The cache is overwritten only when something parsed, so an empty run keeps the slugs
        // from an earlier discovery. Catalog entries and slugs come from the same Add calls, so
        // the empty-catalog error below fires exactly when no slug was found.
        if (slugs.Count > 0)
        {
            Volatile.Write(ref _discoveredModelSlugs, slugs);
        }

        if (catalog.Models.Count == 0)
        {
            throw new InvalidOperationException(
                "The installed Grok Build CLI did not return any models. Run `grok login` to verify sign-in.");
        }

        return catalog;
    }

    protected override SubscriptionCliProcessRequest BuildRequest(
        string executable,
        string prompt,
        string routerModel,
        string normalizedCliModel,
        Dictionary<string, object?>? executionSettings)
    {
        var workingDirectory = GetWorkingDirectory();
        // Each call writes a new prompt file. The pack's "{promptPath}" argument is matched
        // exactly (ordinal) and replaced by that file's path. Every other argument is passed
        // through unchanged.
        var promptPath = WritePromptFile(workingDirectory, prompt);
        var arguments = CliPack.InferenceArguments
            .Select(argument => string.Equals(argument, "{promptPath}", StringComparison.Ordinal) ? promptPath : argument)
            .ToList();
        // The model flag and value are appended only for a non-blank model; otherwise the command
        // runs without a model argument.
        if (!string.IsNullOrWhiteSpace(normalizedCliModel))
        {
            arguments.Add(CliPack.ModelArgument);
            arguments.Add(normalizedCliModel);
        }

        return new SubscriptionCliProcessRequest(
            executable,
            arguments,
            null,
            workingDirectory,
            GetTimeout(executionSettings),
            null,
            null,
            SubscriptionCliProcessOperation.Inference,
            SubscriptionCliProcessPriority.Background)
        {
            ContainmentFilePath = promptPath
        };
    }

    private static string WritePromptFile(string workingDirectory, string prompt)
    {
        // A blank or missing working directory sends the prompt file to the temp path, while the
        // request itself still carries the original workingDirectory.
        var directory = !string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory)
            ? workingDirectory
            : Path.GetTempPath();
        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own file
        // name.
        var path = Path.Combine(directory, $"sydetor-grok-prompt-{Guid.NewGuid():N}.txt");
        // The UTF-8 encoder writes no byte-order mark, so the file starts directly with the prompt
        // text.
        File.WriteAllText(path, prompt, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Limits the file to read and write by its owner. Any failure is ignored, and the
                // file keeps the mode it was created with.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // best effort
            }
        }

        return path;
    }

    protected override string? CheckStructuredError(
        SubscriptionCliProcessRequest request,
        SubscriptionCliProcessResult result)
        => TryReadJsonError(result.StandardOutput);

    protected override Task<string?> ExtractContentAsync(
        SubscriptionCliProcessRequest request,
        SubscriptionCliProcessResult result)
    {
        // Text from a successfully parsed JSON object is used as is. Anything else, including an
        // error object, is handed to the base extraction.
        if (TryParseJsonOutput(result.StandardOutput, out var text, out _))
        {
            return Task.FromResult<string?>(text);
        }

        return base.ExtractContentAsync(request, result);
    }

    protected override ChatUsage? ReadReportedUsage(SubscriptionCliProcessResult result)
    {
        if (!TryParseJsonOutput(result.StandardOutput, out _, out var usage))
        {
            return null;
        }

        return usage;
    }

    internal static string? TryReadJsonError(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Slicing from the first '{' to the last '}' tolerates text around the JSON. For example,
        // "note\n{\"error\":\"x\"}\n" parses as {"error":"x"} and returns "x". A stray brace in
        // the surrounding text makes the parse fail, and the method returns null.
        var start = output.IndexOf('{');
        var end = output.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }

        var json = output[start..(end + 1)];
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var errorText = ReadErrorElement(document.RootElement);
            var stopReason = ReadJsonString(document.RootElement, "stopReason")
                ?? ReadJsonString(document.RootElement, "stop_reason");
            // For the refusal, cancelled/canceled and error stop reasons, the error text wins when
            // present; otherwise a fixed message is returned. Any other stop reason falls through
            // to the error text alone.
            if (!string.IsNullOrWhiteSpace(stopReason))
            {
                if (stopReason.Equals("refusal", StringComparison.OrdinalIgnoreCase))
                {
                    return errorText ?? "Grok Build CLI declined the request (refusal).";
                }

                if (stopReason.Equals("cancelled", StringComparison.OrdinalIgnoreCase)
                    || stopReason.Equals("canceled", StringComparison.OrdinalIgnoreCase))
                {
                    return errorText ?? "Grok Build CLI cancelled the request.";
                }

                if (stopReason.Equals("error", StringComparison.OrdinalIgnoreCase))
                {
                    return errorText ?? "Grok Build CLI returned an error.";
                }
            }

            // This guard matters because the object branch of ReadErrorElement can return an empty
            // string, and that must not count as an error.
            return !string.IsNullOrWhiteSpace(errorText) ? errorText : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An "error" value may be a string, or an object read through message, then detail, then
    /// error. Any other JSON kind yields null.
    /// </summary>
    private static string? ReadErrorElement(JsonElement root)
    {
        if (!root.TryGetProperty("error", out var errorElement))
        {
            return null;
        }

        if (errorElement.ValueKind == JsonValueKind.String)
        {
            var text = errorElement.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        if (errorElement.ValueKind == JsonValueKind.Object)
        {
            return ReadJsonString(errorElement, "message")
                ?? ReadJsonString(errorElement, "detail")
                ?? ReadJsonString(errorElement, "error");
        }

        return null;
    }

    /// <summary>
    /// Returns false whenever an error element resolves or the stop reason is refusal, error or
    /// cancelled/canceled. This keeps it from reporting content for output that TryReadJsonError
    /// treats as a failure.
    /// </summary>
    internal static bool TryParseJsonOutput(string output, out string responseText, out ChatUsage? usage)
    {
        responseText = string.Empty;
        usage = null;
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        var start = output.IndexOf('{');
        var end = output.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return false;
        }

        var json = output[start..(end + 1)];
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (ReadErrorElement(root) is not null)
            {
                return false;
            }

            var stopReason = ReadJsonString(root, "stopReason") ?? ReadJsonString(root, "stop_reason");
            if (!string.IsNullOrWhiteSpace(stopReason)
                && (stopReason.Equals("refusal", StringComparison.OrdinalIgnoreCase)
                    || stopReason.Equals("error", StringComparison.OrdinalIgnoreCase)
                    || stopReason.Equals("cancelled", StringComparison.OrdinalIgnoreCase)
                    || stopReason.Equals("canceled", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            string? text = null;
            // The first string property in this order wins. For example,
            // {"response":"a","text":"b"} yields "b". Non-string values are skipped, not
            // converted.
            foreach (var name in new[] { "text", "response", "output", "content" })
            {
                if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    text = value.GetString();
                    break;
                }
            }

            if (text is null)
            {
                return false;
            }

            responseText = text.Trim();
            usage = TryReadUsage(root);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static ChatUsage? TryReadUsage(JsonElement root)
    {
        // Token counts come from a nested "usage" object when there is one, else from fields on
        // the root. For example, {"usage":{"prompt_tokens":12,"completion_tokens":3}} gives
        // ChatUsage(12, 3) with CachedInputTokens 0.
        var usageObject = root.TryGetProperty("usage", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? nested
            : root;

        var inputTokens = ReadNonNegativeInt(usageObject, "input_tokens")
            ?? ReadNonNegativeInt(usageObject, "inputTokens")
            ?? ReadNonNegativeInt(usageObject, "prompt_tokens");
        var outputTokens = ReadNonNegativeInt(usageObject, "output_tokens")
            ?? ReadNonNegativeInt(usageObject, "outputTokens")
            ?? ReadNonNegativeInt(usageObject, "completion_tokens");
        // Both the input and the output count are required; if either is missing, no usage is
        // reported, rather than a partial one.
        if (inputTokens is null || outputTokens is null)
        {
            return null;
        }

        var cachedInputTokens = ReadNonNegativeInt(usageObject, "cache_read_input_tokens")
            ?? ReadNonNegativeInt(usageObject, "cached_input_tokens")
            ?? ReadNonNegativeInt(usageObject, "cachedInputTokens")
            ?? 0;
        return new ChatUsage(inputTokens.Value, outputTokens.Value) { CachedInputTokens = cachedInputTokens };
    }

    /// <summary>
    /// The value must be a JSON number that fits in Int32 and is at least zero. Values such as 1.5,
    /// -2 or anything above int.MaxValue give null, so the caller's next alias is tried.
    /// </summary>
    private static int? ReadNonNegativeInt(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var number)
               && number >= 0
            ? number
            : null;
    }

    internal static LlmModelCatalog ParseModelCatalog(
        string? standardOutput, string modelPrefix, out IReadOnlyList<string> slugs)
    {
        var parsedSlugs = new List<string>();
        var models = new List<string>();
        var details = new List<LlmCatalogModel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Add trims each slug, drops implausible ones, and removes duplicates ignoring case,
        // keeping the first spelling seen. It appends the slug, the prefixed model id and the
        // detail entry together, so the three lists stay index-aligned.
        void Add(string? rawSlug, int? contextTokens = null)
        {
            var trimmed = rawSlug?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || !IsPlausibleGrokModelSlug(trimmed) || !seen.Add(trimmed))
            {
                return;
            }

            parsedSlugs.Add(trimmed);
            var modelId = modelPrefix + ":" + trimmed;
            models.Add(modelId);
            details.Add(new LlmCatalogModel(modelId, ContextWindowTokens: contextTokens));
        }

        if (!string.IsNullOrWhiteSpace(standardOutput))
        {
            var trimmed = standardOutput.Trim();
            var jsonParsed = false;
            // The JSON attempt starts at whichever of '[' or '{' comes first, and ends at the last
            // matching closer of that kind.
            var array = trimmed.IndexOfAny(['[', '{']);
            if (array >= 0)
            {
                var close = trimmed[array] == '[' ? ']' : '}';
                var last = trimmed.LastIndexOf(close);
                if (last > array)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(trimmed[array..(last + 1)]);
                        // The list is a bare array, or else a "models" array, or else a "data"
                        // array. The default element has kind Undefined, so the check below
                        // rejects it.
                        var root = doc.RootElement.ValueKind == JsonValueKind.Array
                            ? doc.RootElement
                            : doc.RootElement.TryGetProperty("models", out var nested)
                                && nested.ValueKind == JsonValueKind.Array
                                    ? nested
                                    : doc.RootElement.TryGetProperty("data", out var data)
                                      && data.ValueKind == JsonValueKind.Array
                                        ? data
                                        : default;
                        if (root.ValueKind == JsonValueKind.Array)
                        {
                            // Any array found, even an empty one, counts as parsed and turns off
                            // the line fallback. A parse failure, or an object with no such array,
                            // falls through to line parsing.
                            jsonParsed = true;
                            foreach (var item in root.EnumerateArray())
                            {
                                if (item.ValueKind == JsonValueKind.String)
                                {
                                    Add(item.GetString());
                                    continue;
                                }

                                if (item.ValueKind != JsonValueKind.Object)
                                {
                                    continue;
                                }

                                var id = ReadJsonString(item, "id") ?? ReadJsonString(item, "model")
                                    ?? ReadJsonString(item, "modelId") ?? ReadJsonString(item, "name");
                                // The context window is kept only when it is positive; zero is
                                // stored as null.
                                var size = ReadNonNegativeInt(item, "context_window") ?? ReadNonNegativeInt(item, "contextWindow");
                                Add(id, size is { } s && s > 0 ? s : null);
                            }
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            if (!jsonParsed)
            {
                // Each line has bullet marks stripped, and only the first token before a tab or
                // space is kept. For example, "* grok-build-0427  (default)" yields
                // "grok-build-0427". Trim also removes a trailing '\r' from CRLF output.
                foreach (var line in standardOutput.Split('\n'))
                {
                    var currentLine = line.Trim();
                    if (currentLine.Length == 0)
                    {
                        continue;
                    }

                    currentLine = currentLine.TrimStart('*', '-', '•', '>', ' ');
                    if (currentLine.Length == 0)
                    {
                        continue;
                    }

                    var split = currentLine.IndexOfAny(['\t', ' ']);
                    Add(split > 0 ? currentLine[..split].Trim() : currentLine);
                }
            }
        }

        slugs = parsedSlugs;
        return new LlmModelCatalog(models, "Installed Grok Build CLI catalog") { Details = details };
    }

    private static string? ReadJsonString(JsonElement obj, string property)
    {
        return obj.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;
    }

    private static bool IsPlausibleGrokModelSlug(string slug)
    {
        // Model ids are conventionally "<family>-<n>" (`grok-build-0427`,
        // `claude-opus-4.6`), possibly namespaced with "/" or scoped with
        // "_". Prose lines ("Available models:", "the latest release:
        // visible-here") and `host:port` fragments never match this shape,
        // so a non-JSON catalog cannot turn the backend's own output into
        // "discovered" model ids.
        if (slug.Length is < 4 or > 128)
        {
            return false;
        }

        // Requiring a '-' or '/' rejects single words such as "models" or "available".
        if (!slug.Contains('-') && !slug.Contains('/'))
        {
            return false;
        }

        if (slug.Contains("://", StringComparison.Ordinal) || slug.EndsWith(':'))
        {
            return false;
        }

        // Upper-case letters anywhere are rejected by the character loop below, and the first
        // character must also be a lower-case letter.
        if (!char.IsAsciiLetterLower(slug[0]))
        {
            return false;
        }

        var sawDigit = false;
        foreach (var c in slug)
        {
            if (char.IsAsciiDigit(c))
            {
                sawDigit = true;
            }

            if (char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c))
            {
                continue;
            }

            // Any other character, including ':', rejects the slug; for example "localhost:11434"
            // fails here.
            if (c is not ('-' or '.' or '/' or '_'))
            {
                return false;
            }
        }

        // A slug with no digit passes only with the grok- or xai/ prefix. For example,
        // "available-models" fails, while "grok-build" and "claude-opus-4.6" pass.
        return sawDigit || slug.StartsWith("grok-", StringComparison.Ordinal)
               || slug.StartsWith("xai/", StringComparison.Ordinal);
    }
}
