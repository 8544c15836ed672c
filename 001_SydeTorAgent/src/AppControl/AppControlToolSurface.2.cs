using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// The fixed, effect-bounded tool surface a profile exposes on loopback. It deliberately
/// holds the activating profile's own tool list — not the global catalog — and re-enters
/// <see cref="RemoteProfileToolRunner"/> for every action, so schema validation, route
/// bounds, semantic-effect resolution, authority fencing, approval policy and receipts
/// are exactly the paths a paired remote run uses.
/// </summary>
public sealed class AppControlToolSurface
{
    /// <summary>How much of the catalog one page sends into a model context.</summary>
    public const int PageSize = 25;

    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = false };

    private readonly Func<IReadOnlyList<ToolDescriptor>> _tools;
    private readonly RemoteProfileToolRunner _runner;
    private readonly AppControlOptions _options;
    private readonly Func<string, IReadOnlyList<ToolDescriptor>>? _search;

    public AppControlToolSurface(
        Func<IReadOnlyList<ToolDescriptor>> tools,
        RemoteProfileToolRunner runner,
        AppControlOptions options,
        Func<string, IReadOnlyList<ToolDescriptor>>? search = null)
    {
        _tools = tools;
        _runner = runner;
        _options = options;
        _search = search;
    }

    /// <summary>Production wiring: the full capability catalog, searched semantically first.</summary>
    public AppControlToolSurface(
        Abstractions.ICapabilityCatalog catalog,
        RemoteProfileToolRunner runner,
        AppControlOptions options)
        : this(() => catalog.All(), runner, options, query => catalog.Search(query, limit: 60))
    {
    }

    public AppControlOptions Options => _options;

    /// <summary>
    /// The caller's app surface: profile-available, reached through app control,
    /// offered by the app, and brokerable (not System or Connector). Stable order.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> Available()
        => _tools()
            .Where(tool => RemoteProfileToolPolicy.IsAvailable(
                tool, RemoteToolReach.LocalAppControl) && _options.IsOffered(tool))
            .OrderBy(tool => tool.ToolId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The <c>find_tools</c> result: ranked when the caller described what they want,
    /// the stable page otherwise. App tools are the default so the model neither pages
    /// through ~140 definitions nor spends capacity on other host tools; the semantic or
    /// lexical fallback keeps a deliberately asked-for capability (<c>fs_write_bytes</c>,
    /// a connector) reachable through the same adapter.
    /// </summary>
    public string Find(string? query, int skip = 0)
    {
        var offered = Available();
        IReadOnlyList<ToolDescriptor> ranked;
        if (string.IsNullOrWhiteSpace(query))
        {
            ranked = offered;
        }
        else
        {
            var byId = offered.ToDictionary(tool => tool.ToolId, StringComparer.Ordinal);
            // Search results outside the offered set are dropped, so a semantic match can never
            // surface a tool that Available() excludes.
            var semantic = (_search?.Invoke(query) ?? [])
                .Where(tool => byId.ContainsKey(tool.ToolId))
                .ToList();
            // Terms of two characters or fewer are dropped, so a query like "to do" yields no
            // terms, every lexical score is zero, and only semantic hits remain.
            var terms = query.Split(
                    [' ', ',', '.', '/', '-', '_'],
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(term => term.Length > 2)
                .ToArray();
            var lexical = offered
                .Select(tool => (tool, score: Score(tool, terms)))
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score)
                .Select(x => x.tool);
            // Semantic hits come first and lexical hits fill in after them; DistinctBy keeps the
            // first position of a tool found by both, so the semantic rank wins.
            ranked = (_search is null ? lexical : semantic.Concat(lexical))
                .DistinctBy(tool => tool.ToolId)
                .ToList();
        }

        // A negative skip is treated as zero. With 60 ranked tools and skip 50 the page holds 10,
        // and nextSkip is null because 50 + 25 >= 60.
        skip = Math.Max(0, skip);
        var page = ranked.Skip(skip).Take(PageSize).Select(Describe).ToList();
        return JsonSerializer.Serialize(new
        {
            app = _options.DisplayName,
            result = page,
            total = ranked.Count,
            nextSkip = skip + PageSize >= ranked.Count ? (int?)null : skip + PageSize,
            hint = "Call one with call_tool using its exact id and an input object that matches " +
                "inputSchema. Describe the person's actual request in 'request'. Reuse " +
                "operation_id only to retry the same action."
        }, Json);
    }

    /// <summary>
    /// runsWithoutAsking follows the same rule as ApprovalAlreadyGranted in CallAsync, so what
    /// find_tools reports matches how the call is treated.
    /// </summary>
    public object Describe(ToolDescriptor tool) => new
    {
        id = tool.ToolId,
        whatItDoes = tool.Description,
        changesData = tool.SideEffect.ToString(),
        runsWithoutAsking = tool.SideEffect == ToolSideEffect.None && tool.ResolveSideEffect is null,
        inputSchema = tool.InputSchema
    };

    /// <summary>
    /// The <c>call_tool</c> execution. The person's open grant is the authority on both
    /// sides: the receipt's grant/profile/command tuple stays paired-connection-shaped so
    /// activity, resume and receipt queries see one schema, while the authority binding
    /// switches the proof to this core's own grant reader and keeps the operation out of
    /// the remote relay's journal.
    /// </summary>
    public async Task<string> CallAsync(
        string toolId,
        JsonObject input,
        string? request,
        Guid? operationId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(toolId)) throw new ArgumentException("tool is required.");
        if (string.IsNullOrWhiteSpace(request))
            throw new ArgumentException("request is required: say in plain words what the person asked for.");

        // Re-verified here too: the catalog may converge after advertisement.
        var tool = _tools().FirstOrDefault(t => string.Equals(t.ToolId, toolId, StringComparison.Ordinal));
        // Looked up again at call time rather than trusted from find_tools, so a tool that stopped
        // being available or offered after it was listed is refused with the same message as an
        // unknown id.
        if (tool is null
            || !RemoteProfileToolPolicy.IsAvailable(tool, RemoteToolReach.LocalAppControl)
            || !_options.IsOffered(tool))
            throw new InvalidOperationException(
                $"{_options.DisplayName} has no available tool '{toolId}'. Use find_tools to list what exists.");

        // ExternalSend/Destructive sends and deletions belong to that app's own approval
        // surface, like Bench's draft contract and the sidecar's sends; a handoff has no
        // proof session, and "say yes in the chat" is not a content step-up.
        if (tool.SideEffect is ToolSideEffect.ExternalSend or ToolSideEffect.Destructive)
            throw new InvalidOperationException(
                $"{toolId} sends or deletes, so {_options.DisplayName} asks the person to approve it there. " +
                "Tell the person what is ready to approve, or prepare it without sending (a draft) if " +
                $"{_options.DisplayName} offers that.");

        // Only a tool with no declared effect and no per-input effect resolver skips approval;
        // anything whose effect depends on input goes through the runner's approval policy.
        var invocation = new RemoteProfileInvocation(
            _options.ProfileId,
            _options.GrantId,
            operationId ?? Guid.NewGuid(),
            request.Trim(),
            ApprovalAlreadyGranted: tool.SideEffect == ToolSideEffect.None
                && tool.ResolveSideEffect is null)
        {
            Reach = RemoteToolReach.LocalAppControl,
            Authority = _options.Authority
        };
        object envelope;
        try
        {
            // The exact request paired with the stable operation id: a same-id retry with
            // different canonical text then refuses with operation_request_mismatch instead
            // of replaying the first action. A remote invocation may still resume that
            // mismatched operation; local grant ownership rejects its authority first.
            var request2 = request.Trim();
            // The recorded input is cloned before the run, so the receipt keeps the input as the
            // caller sent it even if the runner changes the live object.
            var recorded = (JsonObject)input.DeepClone();
            // A null operation id gets a fresh one, so each call without an id is its own
            // operation; only a reused id makes a retry match an earlier action.
            envelope = await _runner.RunAsync(
                tool, input, invocation, _options.ValidateAuthority,
                record: (receipt, token) => _options.RecordReceipt(
                    receipt with { Request = request2, Input = recorded }, token),
                ct: ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            // A JsonException here means the input could not be bound to the tool's schema; it is
            // rethrown as an argument error so the caller sees a bad-input message rather than a
            // server fault.
            throw new ArgumentException($"The input does not match {toolId}'s inputSchema: {ex.Message}");
        }

        return JsonSerializer.Serialize(envelope, Json);
    }

    /// <summary>The loopback tool set: the paginated wrapper plus the profile's own app tools.</summary>
    public IReadOnlyList<LoopbackMcpTool> Tools()
    {
        var appName = _options.DisplayName;
        var tools = new List<LoopbackMcpTool>
        {
            new("find_tools",
                $"Find what you can do in {appName}. Returns tool ids, what each does, whether it changes " +
                "data, and the input schema to call it with. Search with plain words (\"create contact\", " +
                "\"dark mode\", \"inbox rule\", \"why was this email archived\"); leave query empty to list " +
                "everything a page at a time.",
                Schema(("query", "string", "Words describing what you want to do or learn.", false),
                    ("skip", "integer", "Paging offset from nextSkip.", false)),
                ReadOnly: true,
                async (args, ct) =>
                {
                    // find_tools checks authority before listing, so a revoked grant also hides
                    // the catalog, not just actions.
                    await _options.ValidateAuthority(ct).ConfigureAwait(false);
                    var query = args["query"]?.GetValue<string?>();
                    // A missing or non-integer skip falls back to the first page rather than
                    // failing the call.
                    var skip = args["skip"] is JsonValue skipValue && skipValue.TryGetValue<int>(out var parsed)
                        ? parsed
                        : 0;
                    return new LoopbackMcpToolResult(Find(query, skip));
                }),
            new("call_tool",
                $"Run one {appName} tool on the person's behalf, through {appName}'s own checks, and record it " +
                $"in {appName}'s activity log. Use an id from find_tools and an input that matches its " +
                "inputSchema.",
                Schema(
                    ("tool", "string", "Exact tool id from find_tools.", true),
                    ("input", "object", "Tool input matching the tool's inputSchema.", true),
                    ("request", "string", "The person's request in their words; it is recorded with the action.", true),
                    ("operation_id", "string", "Optional UUID. Reuse it only to retry this same action after an uncertain result.", false)),
                ReadOnly: false,
                async (args, ct) =>
                {
                    var input = AppControlInput.ParseObject(args["input"]);
                    // An operation id that is not a valid UUID is ignored, so the call runs as a
                    // new operation instead of failing.
                    Guid? operationId = args["operation_id"]?.GetValue<string?>() is { } text
                        && Guid.TryParse(text, out var parsedId)
                            ? parsedId : null;
                    // A missing tool id becomes an empty string, so CallAsync rejects it with its
                    // own "tool is required" message.
                    var envelope = await CallAsync(
                        args["tool"]?.GetValue<string?>() ?? "",
                        input,
                        args["request"]?.GetValue<string?>(),
                        operationId,
                        ct).ConfigureAwait(false);
                    // The runner's envelope is parsed again only to lift its isError flag into the
                    // MCP result; any other value, or no flag, counts as success.
                    using var document = JsonDocument.Parse(envelope);
                    var isError = document.RootElement.TryGetProperty("isError", out var flag)
                        && flag.ValueKind == JsonValueKind.True;
                    return new LoopbackMcpToolResult(envelope, isError);
                })
        };

        // The ask tool is listed only when an Ask handler is configured; the null-forgiving call
        // inside relies on that check.
        if (_options.Ask is not null)
            tools.Add(new LoopbackMcpTool("ask",
                $"Ask {appName}'s own assistant in plain words. Use it for questions about why {appName} did " +
                $"something, what its records show, or multi-step work its assistant knows how to do. The " +
                $"conversation appears in {appName}'s history.",
                Schema(
                    ("request", "string", "What the person wants, in their words.", true),
                    ("conversation_id", "string", "Optional: continue an earlier ask conversation returned by this tool.", false)),
                ReadOnly: false,
                async (args, ct) =>
                {
                    // ask checks authority itself, since it does not pass through the runner as
                    // call_tool does.
                    await _options.ValidateAuthority(ct).ConfigureAwait(false);
                    var request = args["request"]?.GetValue<string?>();
                    if (string.IsNullOrWhiteSpace(request)) throw new ArgumentException("request is required.");
                    var answer = await _options.Ask!(
                        request, args["conversation_id"]?.GetValue<string?>(), ct).ConfigureAwait(false);
                    return new LoopbackMcpToolResult(answer);
                }));
        return tools;
    }

    /// <summary>The MCP instructions a connecting agent reads first.</summary>
    public string ServerInstructions()
        => $"This server controls {_options.DisplayName} on this computer for the person who connected it. " +
           "Call find_tools first, then call_tool with an exact id and schema-shaped input. " +
           (_options.Ask is null ? "" : "Use ask for why-questions and multi-step requests. ") +
           $"Every action runs through the app's own checks and appears in its activity log. {_options.Instructions}";

    /// <summary>
    /// Weights favour the id: a term found in the id scores 5, as a whole keyword word 3, anywhere
    /// in the description 1. "contact" in id and description scores 6.
    /// </summary>
    private static int Score(ToolDescriptor tool, string[] terms)
    {
        var id = tool.ToolId.ToLowerInvariant();
        // Keywords are split on spaces and compared as whole words, unlike id and description,
        // which match substrings.
        var keywords = tool.Keywords.SelectMany(k => k.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToHashSet();
        var description = tool.Description.ToLowerInvariant();
        return terms.Select(t => t.ToLowerInvariant()).Sum(t =>
            (id.Contains(t) ? 5 : 0) + (keywords.Contains(t) ? 3 : 0) + (description.Contains(t) ? 1 : 0));
    }

    private static JsonObject Schema(params (string Name, string Type, string Description, bool Required)[] properties)
    {
        var properties2 = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, type, description, isRequired) in properties)
        {
            properties2[name] = new JsonObject { ["type"] = type, ["description"] = description };
            if (isRequired) required.Add(name);
        }
        // The required array is always present, empty when no property is required.
        return new JsonObject { ["type"] = "object", ["properties"] = properties2, ["required"] = required };
    }
}
