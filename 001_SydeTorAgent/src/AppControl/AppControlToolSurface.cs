using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Interactions;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// A desktop app's product surface: its tools on this computer, searched and
/// described per request. Exposing every tool's full schema would repeat the whole
/// catalog in every conversation, so this surface answers "what can you do with X",
/// "how do I Y" and "why did Z" from the connected app's live catalog, and runs what it
/// finds through the app's own tool-call gate, so every action an agent takes is
/// authorised and written to that app's activity log.
/// </summary>
/// <param name="tools">
/// The connected app's list of tools on this computer. This package asks for
/// the same list every time, so an app can show a new or removed tool while it stays
/// connected.
/// </param>
/// <param name="runner">The configured channel for carrying a tool call to the desktop app.</param>
/// <param name="options">The app-specific limit and receipt rule.</param>
/// <param name="search">
/// The app's own search over the same tools, ranked as the product ranks them. When
/// present its results come first; a tool this class cannot run, because it is not
/// on offer to the connected app, is still dropped.
/// The words are also matched against each tool's id, keywords and description, so a
/// question about an aspect of a tool still reaches it.
/// </param>
public sealed class AppControlToolSurface(
    Func<IReadOnlyList<ToolDescriptor>> tools,
    RemoteProfileToolRunner runner,
    AppControlOptions options,
    Func<string, IReadOnlyList<ToolDescriptor>>? search = null)
{
    /// <param name="catalog">
    /// The connected app's own list of tools on this computer. Until that app reports
    /// its tools it cannot search or run anything.
    /// </param>
    public AppControlToolSurface(
        ICapabilityCatalog catalog,
        RemoteProfileToolRunner runner,
        AppControlOptions options)
        : this(() => catalog.All(), runner, options, query => catalog.Search(query, null, 60))
    {
    }
    /// <summary>The limits and receipt rules agreed with the connected app.</summary>
    public AppControlOptions Options => options;

    /// <summary>How many tools one page of results carries.</summary>
    public const int PageSize = 25;

    /// <summary>
    /// Web defaults give camelCase names, which RunAsync and the call_tool handler read back by
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// All tools the person may control right now, in a stable order.
    public IReadOnlyList<ToolDescriptor> Available() =>
        [.. tools()
            .Where(t => RemoteProfileToolPolicy.IsAvailable(t, RemoteToolReach.LocalAppControl) && options.IsOffered(t))
            .OrderBy(t => t.ToolId, StringComparer.Ordinal)];

    /// <summary>
    /// Find what the user can do, sized to the request instead of the whole catalog.
    /// A query ranks tools by id, keywords and description; an empty query pages
    /// through everything so a model can survey when it has no better words.
    /// </summary>
    public string Find(string? query, int skip = 0)
    {
        var available = Available();
        IReadOnlyList<ToolDescriptor> matches;
        if (string.IsNullOrWhiteSpace(query))
        {
            // An empty or whitespace query returns every available tool in ordinal id order.
            matches = available;
        }
        else
        {
            // Only tools still on offer can be returned, whichever ranking produced them.
            var offered = available.ToDictionary(t => t.ToolId, StringComparer.Ordinal);
            // With no search delegate the engine list is empty; the Concat below also skips it in
            // that case.
            var engine = (search?.Invoke(query) ?? [])
                .Where(t => offered.ContainsKey(t.ToolId)).ToList();
            // Words of two characters or fewer are dropped. For "create a contact" the terms are
            // "create" and "contact". A query made only of short words scores nothing locally and
            // relies on the app's search.
            var terms = query.Split([' ', ',', '.', '/', '-', '_'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(t => t.Length > 2).ToArray();
            // The words are matched against each tool's id, keywords and description.
            var local = available
                .Select(t => (Tool: t, Score: Score(t, terms)))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score).Select(x => x.Tool);
            // DistinctBy keeps the first occurrence, so a tool the app's search ranked keeps that
            // place and its local-score duplicate is dropped. Without a search delegate, only the
            // local ranking is used.
            matches = [.. (search is null ? local : engine.Concat(local)).DistinctBy(t => t.ToolId)];
        }

        // A negative skip is clamped to 0.
        skip = Math.Max(0, skip);
        // With 60 matches, skip 25 gives nextSkip 50. Skip 50 gives null, because 75 is not below
        // 60.
        var page = matches.Skip(skip).Take(PageSize).Select(Describe).ToList();
        return JsonSerializer.Serialize(new
        {
            controls = options.DisplayName,
            tools = page,
            total = matches.Count,
            nextSkip = skip + PageSize < matches.Count ? skip + PageSize : (int?)null,
            note = "Call one with call_tool using its exact id and an input object that matches inputSchema. Describe the person's actual request in 'request'. Reuse operation_id only to retry the same action" +
                   (options.Approvals is not null ? " or to check on an action that is waiting for the person's approval." : ".")
        }, Json);
    }

    /// <summary>One tool's id, what it does, and what its input must look like.</summary>
    public object Describe(ToolDescriptor tool) => new
    {
        id = tool.ToolId,
        description = tool.Description,
        cost = tool.Cost.ToString(),
        sideEffect = tool.SideEffect.ToString(),
        autoApproved = tool.SideEffect == ToolSideEffect.Read && tool.ResolveSideEffect is null,
        requiresApproval = tool.SideEffect is ToolSideEffect.ExternalSend or ToolSideEffect.Destructive,
        inputSchema = tool.InputSchema
    };

    /// <summary>
    /// Run one of the connected app's tools through its own checks. The input is the same JSON
    /// document the app sends to other connected agents, so there is exactly one schema per
    /// tool and one contract to keep.
    /// </summary>
    public async Task<string> CallAsync(
        string toolId, JsonObject input, string request, Guid? operationId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(toolId))
        {
            throw new ArgumentException("tool is required.");
        }

        if (string.IsNullOrWhiteSpace(request))
        {
            throw new ArgumentException(
                "request is required: say in plain words what the person asked for.");
        }

        // A tool we cannot run is simply not on the desk: the model receives the same
        // unknown-tool answer it would get for a misspelled id.
        var descriptor = tools().FirstOrDefault(t => string.Equals(t.ToolId, toolId, StringComparison.Ordinal));
        // An unknown id, a tool outside local app control and a tool not on offer all get the same
        // message. The model cannot tell which case applied.
        if (descriptor is null || !RemoteProfileToolPolicy.IsAvailable(descriptor, RemoteToolReach.LocalAppControl)
            || !options.IsOffered(descriptor))
        {
            throw new InvalidOperationException(
                $"{options.DisplayName} has no available tool '{toolId}'. Use find_tools to list what exists.");
        }

        // A tool that sends or deletes goes through the approval exchange below.
        if (descriptor.SideEffect is ToolSideEffect.ExternalSend or ToolSideEffect.Destructive)
        {
            if (options.Approvals is null)
            {
                throw new InvalidOperationException(
                    $"{toolId} sends or deletes, so {options.DisplayName} asks the person to approve it there. " +
                    "Tell the person what is ready to approve, " +
                    $"or prepare it without sending (a draft) if {options.DisplayName} offers that.");
            }

            // Without an operation_id each call gets a fresh id. A send then raises a new approval
            // every time, and only a reused id can later run the approved action.
            return JsonSerializer.Serialize(
                await GuardedCallAsync(
                        descriptor,
                        input,
                        request.Trim(),
                        operationId ?? Guid.NewGuid(),
                        ct)
                    .ConfigureAwait(false),
                Json);
        }

        // Same rule as Describe's autoApproved. Only a read whose side effect is not resolved at
        // call time runs without approval.
        var autoApproved = descriptor.SideEffect == ToolSideEffect.Read && descriptor.ResolveSideEffect is null;
        var invocation = new RemoteProfileInvocation(
            options.ProfileId,
            options.GrantId,
            operationId ?? Guid.NewGuid(),
            request.Trim(),
            autoApproved)
        {
            Reach = RemoteToolReach.LocalAppControl,
            Authority = options.Authority
        };
        return JsonSerializer.Serialize(
            await RunAsync(descriptor, input, invocation, ct).ConfigureAwait(false),
            Json);
    }

    /// <summary>
    /// Runs a tool the person must approve and owns the whole exchange: record an
    /// approval request (de-duplicated by the stable operation id), tell the person,
    /// and only once it is <em>approved</em> run the tool exactly once under the
    /// approval's authority. A pending, declined or mismatched request runs nothing.
    /// </summary>
    private async Task<object> GuardedCallAsync(
        ToolDescriptor descriptor,
        JsonObject input,
        string request,
        Guid operationId,
        CancellationToken ct)
    {
        // Only reached from CallAsync after it returned early when Approvals is null.
        var approvals = options.Approvals!;

        // Full validation before an approval exists: the prompt is what the person decides
        // on, so the tool, the exact input (by hash) and the exact request must all be there
        // before a pending approval can match them.
        try
        {
            // Validation happens before any lookup or approval record. An input that fails the
            // schema never produces a pending request the person would be asked about. The
            // JsonException becomes an ArgumentException for the caller.
            RemoteProfileToolPolicy.ReadInput(descriptor, input, RemoteToolReach.LocalAppControl);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"The input does not match {descriptor.ToolId}'s inputSchema: {ex.Message}");
        }

        var digest = AppControlApprovalDigest.Build(descriptor, input, request, options.DisplayName);
        var callerRequestId = AppControlApproval.CallerRequestId(operationId);
        // The caller id is derived from the operation id. The same operation_id on a retry
        // therefore finds the approval created earlier instead of creating a second one.
        var existing = await approvals.GetByCallerIdAsync(callerRequestId, ct).ConfigureAwait(false);
        string? waivedReason = null;
        // Standing waivers are looked at only when no approval exists for this operation. An
        // operation that already raised a person's request never bypasses it on retry.
        if (existing is null && options.StandingAuthorizer is { } standing)
        {
            // A standing waiver applies only to a genuinely new action: once this exact
            // operation already exists, it must settle under the person's own decision.
            var waiver = await standing.FindAppliedAsync(operationId, ct).ConfigureAwait(false);
            // A waiver already applied to this operation is reused first. Only when none exists is
            // the authoriser asked to grant one, so a retry of a waived action does not need a
            // second grant.
            if (waiver is null)
            {
                waiver = await standing
                    .AuthorizeAsync(descriptor, input, options.GrantId, ct)
                    .ConfigureAwait(false);
            }

            if (waiver is { Allowed: true })
            {
                var waived = new RemoteProfileInvocation(
                    options.ProfileId,
                    options.GrantId,
                    operationId,
                    request,
                    autoApproved: false)
                {
                    Reach = RemoteToolReach.LocalAppControl,
                    Authority = waiver.Authority,
                    AllowedSourceAccountIds = waiver.AccountId is { } waivedAccount
                        ? [waivedAccount]
                        : null
                };
                var outcomeResult = await RunAsync(descriptor, input, waived, ct)
                    .ConfigureAwait(false);
                // Consume the allowance only for an action that genuinely ran.
                if (outcomeResult is RunResult waivedRun && !waivedRun.IsError && waivedRun.WasDispatched)
                {
                    // A run that errored or was never dispatched leaves the allowance unused.
                    // Recording use for it would spend the allowance on nothing.
                    await standing.RecordUseAsync(waiver, operationId, ct).ConfigureAwait(false);
                }

                // Authority and Note are set after the run by a `with` copy. The runner's own
                // result is otherwise returned unchanged.
                return outcomeResult is RunResult waivedResult
                    ? waivedResult with { Authority = waiver.Authority, Note = waiver.Reason }
                    : outcomeResult;
            }

            // The standing access is off for this action; fall through to the person's
            // ordinary request, noting why the ordinary request exists.
            waivedReason = waiver?.Reason;
        }

        if (existing is null)
        {
            // The choices offered depend on whether the digest carries an envelope. The same
            // choices are passed to the notifier below so both show the same options.
            var choices = AppControlApprovalChoice.For(digest.Envelope is not null);
            var created = await approvals.CreateAsync(new InteractionRequestCreate
            {
                PartitionKey = approvals.PartitionKey,
                CallerRequestId = callerRequestId,
                Kind = InteractionRequestKind.Approval,
                IsBlocking = false,
                Title = digest.Title,
                Prompt = waivedReason is null
                    ? digest.Prompt
                    : WithStandingNote(digest.Prompt, waivedReason),
                ThreadId = $"app-control:{options.GrantId:N}",
                TurnId = operationId,
                AgentId = options.App,
                OwnerKind = "app-control",
                OwnerId = options.GrantId.ToString("D"),
                Choices = choices
            }, ct).ConfigureAwait(false);

            // Tell the person, best-effort: a failure to surface the request must not turn a
            // created request into an error the model would then retry clumsily.
            if (options.OnApprovalPending is { } notify)
            {
                // Cancellation still propagates. Any other notifier failure is swallowed and the
                // pending result is returned, because the approval record already exists.
                try
                {
                    await notify(new AppControlApprovalPending(
                        created.InteractionId, operationId, options.GrantId, digest, choices), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }
            }

            return Pending(descriptor, operationId, created.InteractionId);
        }

        // The approval belongs to a different action or a different connection: never run,
        // never re-send.
        if (!string.Equals(existing.OwnerKind, "app-control", StringComparison.Ordinal)
            || !string.Equals(existing.OwnerId, options.GrantId.ToString("D"), StringComparison.Ordinal)
            || !string.Equals(
                existing.Title.Split(" to ", 2, StringSplitOptions.None)[0],
                descriptor.ToolId,
                StringComparison.Ordinal))
        {
            // Reached when the stored owner kind or grant differs, or when the text before the
            // first " to " in the stored title is not this tool id. Split with a count of 2 always
            // yields a first element, even when the title has no " to ".
            return new GuardedResult(
                "Refused",
                operationId,
                descriptor.ToolId,
                existing.InteractionId,
                true,
                "This operation_id already belongs to a different action or connection. " +
                "Use a NEW operation_id for this action.");
        }

        // The approval is bound to the exact input and request the person saw. When they
        // differ from what was approved, this call must not run: the refusal tells the model
        // to submit a new operation, which raises a fresh approval.
        if (!string.Equals(
                AppControlApprovalDigest.ReadInputHash(existing.Prompt),
                digest.InputHash,
                StringComparison.Ordinal))
        {
            return new GuardedResult(
                "Refused",
                operationId,
                descriptor.ToolId,
                existing.InteractionId,
                true,
                "This operation_id already names a different input or request, and an approval covers " +
                "only the exact input and request the person saw. Call again with a NEW operation_id for " +
                "the changed action; the person is asked afresh.");
        }

        if (existing.State == InteractionRequestState.Pending)
        {
            return Pending(descriptor, operationId, existing.InteractionId);
        }

        // Any settled state that is not an approval counts as declined, and the tool does not run.
        if (!AppControlApproval.IsApproved(existing))
        {
            return new GuardedResult(
                "Declined",
                operationId,
                descriptor.ToolId,
                existing.InteractionId,
                true,
                $"The person declined this action in {options.DisplayName}. Do not resend it under a new " +
                "operation_id; tell the person it was declined and ask what they want instead.");
        }

        // The person approved exactly this invocation; it runs under the approval's
        // own authority.
        var ownerAuthority = AppControlApproval.OwnerApprovalAuthority(existing.InteractionId);
        // When the digest has an envelope, the run is limited to that envelope's account.
        // Otherwise no account restriction is passed.
        var approved = new RemoteProfileInvocation(
            options.ProfileId,
            options.GrantId,
            operationId,
            request,
            autoApproved: false)
        {
            Reach = RemoteToolReach.LocalAppControl,
            Authority = ownerAuthority,
            OwnerApproved = true,
            AllowedSourceAccountIds = digest.Envelope is { } governed
                ? [governed.AccountId]
                : null
        };
        var result = await RunAsync(descriptor, input, approved, ct).ConfigureAwait(false);
        return result is RunResult executed
            ? executed with
            {
                Authority = ownerAuthority,
                InteractionId = existing.InteractionId,
                Note = "Approved by the person; this approval is now used."
            }
            : result;
    }

    private static string WithStandingNote(string prompt, string reason)
    {
        // Insert before the receipt anchor so the description stays exactly as reviewed.
        var anchor = prompt.LastIndexOf("Input SHA-256: ", StringComparison.Ordinal);
        // Without the "Input SHA-256: " anchor the standing note is left out, not appended.
        // LastIndexOf picks the final occurrence. Line endings in the reason become spaces so the
        // note stays on one line.
        return anchor < 0
            ? prompt
            : prompt[..anchor] + "Standing scope: " + reason.ReplaceLineEndings(" ") + "\n" + prompt[anchor..];
    }

    /// <summary>
    /// A pending approval is not an error. IsError is false, so the MCP result is not flagged as
    /// failed.
    /// </summary>
    private GuardedResult Pending(ToolDescriptor descriptor, Guid operationId, string interactionId) => new(
        "ApprovalPending",
        operationId,
        descriptor.ToolId,
        interactionId,
        false,
        $"{options.DisplayName} is asking the person to approve this {descriptor.ToolId}. Nothing was sent or deleted. " +
        $"Tell the person it is waiting for their approval in {options.DisplayName}, then call call_tool again later " +
        "with the SAME tool, input, request and operation_id to run it once approved. " +
        "Do not call with a new operation_id for the same action.");

    private async Task<object> RunAsync(
        ToolDescriptor descriptor, JsonObject input, RemoteProfileInvocation invocation, CancellationToken ct)
    {
        object result;
        try
        {
            // The receipt carries the request and a clone of the tool's input so it
            // records exactly what ran.
            var request = invocation.UserRequest;
            // The clone is taken before the runner receives the input. The receipt keeps the input
            // as submitted even if the runner changes the object it was given.
            var recordedInput = (JsonObject)input.DeepClone();
            result = await runner.RunAsync(
                descriptor,
                input,
                invocation,
                options.ValidateAuthority,
                (receipt, token) => options.RecordReceipt(receipt with { Request = request, Input = recordedInput }, token),
                ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"The input does not match {descriptor.ToolId}'s inputSchema: {ex.Message}");
        }
        catch (InvalidDataException)
        {
            // Returned as an error result rather than thrown, so the model sees a refusal it can
            // act on: retry under a new operation_id. No interaction is involved, so InteractionId
            // is null.
            return new GuardedResult(
                "Refused",
                invocation.OperationId,
                descriptor.ToolId,
                null,
                true,
                "This operation_id was already used for a different request or authority. Use a NEW operation_id for this action.");
        }

        // The runner's result is serialised with the Web defaults, which write camelCase names,
        // and read back by those names. A missing property becomes null or false. The result
        // element is cloned because the document is disposed when this method returns.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(result, Json));
        var root = document.RootElement;
        return new RunResult(
            root.TryGetProperty("state", out var state) ? state.GetString() : null,
            invocation.OperationId,
            descriptor.ToolId,
            root.TryGetProperty("result", out var r) ? r.Clone() : null,
            root.TryGetProperty("isError", out var e) && e.ValueKind == JsonValueKind.True,
            root.TryGetProperty("wasDispatched", out var d) && d.ValueKind == JsonValueKind.True,
            root.TryGetProperty("instructions", out var i) ? i.GetString() : null);
    }

    /// <summary>
    /// The tools this surface offers the local harness: find/call/ask over the connected
    /// app, with the app's own limits and receipt rule applied.
    /// </summary>
    public IReadOnlyList<LoopbackMcpTool> Tools()
    {
        var app = options.DisplayName;
        // The tool description changes with whether approvals are configured. It must match how
        // CallAsync treats sends and deletions in each case.
        var approvalNote = options.Approvals is null
            ? $"Tools that send or delete are not run from here: {app} asks the person to approve them in the app, " +
              "so prepare a draft or tell the person what is ready. "
            : "A tool that sends or deletes is not run at once: the result has state \"ApprovalPending\" " +
              $"with the operation_id and an interaction_id, and {app} asks the person to approve it. Tell the person it " +
              $"is waiting in {app}, then call call_tool again later with the SAME tool, input and operation_id: " +
              "an approved action runs exactly once and returns its result; a declined one returns state " +
              "\"Declined\"; one still waiting returns " +
              "\"ApprovalPending\" again. The same operation_id with a changed input or request is refused (state " +
              "\"Refused\"): " +
              "repeat the identical JSON values and request words (only key order may differ). " +
              "Never resend a declined or pending action under a new operation_id. ";
        var tools = new List<LoopbackMcpTool>
        {
            new(
                "find_tools",
                $"Find what you can do in {app}. Returns tool ids, what each does, whether it changes data or needs the " +
                "person's approval, and the input schema to call it with. Search with plain words (\"create " +
                $"contact\", \"dark mode\", \"inbox rule\", \"why was this email archived\"); leave query empty " +
                $"to list everything a page at a time.",
                Schema(
                    ("query", "string", "Words describing what you want to do or learn.", false),
                    ("skip", "integer", "Paging offset from nextSkip.", false)),
                true,
                async (args, token) =>
                {
                    // find_tools and ask check authority themselves. call_tool passes
                    // ValidateAuthority to the runner instead.
                    await options.ValidateAuthority(token).ConfigureAwait(false);
                    var query = args["query"]?.GetValue<string?>();
                    // A missing or non-integer skip becomes 0.
                    var skip = args["skip"] is JsonValue s && s.TryGetValue<int>(out var k) ? k : 0;
                    return new LoopbackMcpToolResult(Find(query, skip), false);
                }),
            new(
                "call_tool",
                $"Run one {app} tool on the person's behalf, through {app}'s own checks, and record it in {app}'s activity log. " +
                "Use an id from find_tools and an input that matches its inputSchema. " + approvalNote,
                Schema(
                    ("tool", "string", "Exact tool id from find_tools.", true),
                    ("input", "object", "Tool input matching the tool's inputSchema.", true),
                    ("request", "string", "The person's request in their words; it is recorded with the action.", true),
                    ("operation_id", "string", options.Approvals is null
                        ? "Optional UUID. Reuse it only to retry this same action after an uncertain result."
                        : "Optional UUID. Reuse it only to retry this same action after an uncertain result, " +
                          "or to run a send/deletion the person has since approved (the pending result returns the id to reuse).",
                        false)),
                false,
                async (args, token) =>
                {
                    // A missing tool or request becomes an empty string, which CallAsync rejects
                    // with an ArgumentException.
                    var tool = args["tool"]?.GetValue<string>() ?? "";
                    var input = AppControlInput.ParseObject(args["input"]);
                    var request = args["request"]?.GetValue<string>() ?? "";
                    var operation = args["operation_id"]?.GetValue<string>();
                    // An operation_id that is not a valid GUID is treated as absent, so the call
                    // gets a new id and cannot match an earlier approval.
                    Guid? operationId = operation is not null && Guid.TryParse(operation, out var parsed)
                        ? parsed
                        : null;
                    var body = await CallAsync(tool, input, request, operationId, token).ConfigureAwait(false);
                    // The result document reports a refused or failed run as isError; carry
                    // that into the MCP result so a model sees the call failed.
                    using var resultDoc = JsonDocument.Parse(body);
                    var isError = resultDoc.RootElement.TryGetProperty("isError", out var e)
                                  && e.ValueKind == JsonValueKind.True;
                    return new LoopbackMcpToolResult(body, isError);
                }),
        };

        // The ask tool is listed only when the options supply an ask delegate.
        if (options.Ask is { } ask)
        {
            tools.Add(new LoopbackMcpTool(
                "ask",
                $"Ask {app}'s own assistant in plain words. Use it for questions about why {app} did something, " +
                $"what its records show, or multi-step work its assistant knows how to do. The conversation appears in {app}'s history." +
                (options.Approvals is null ? "" : " A step that needs the person's approval is not taken: the answer lists it under needs_approval_in_lanverel with an interaction_id, the person approves it in the app, and you repeat the same ask with the same conversation_id to run it once."),
                Schema(
                    ("request", "string", "What the person wants, in their words.", true),
                    ("conversation_id", "string", "Optional: continue an earlier ask conversation returned by this tool.", false)),
                false,
                async (args, token) =>
                {
                    await options.ValidateAuthority(token).ConfigureAwait(false);
                    var request = args["request"]?.GetValue<string>();
                    // A missing or blank request is rejected before the app's assistant is called.
                    if (string.IsNullOrWhiteSpace(request))
                    {
                        throw new ArgumentException("request is required.");
                    }

                    return new LoopbackMcpToolResult(
                        await ask(request, args["conversation_id"]?.GetValue<string>(), token)
                            .ConfigureAwait(false),
                        false);
                }));
        }

        return tools;
    }

    /// Instructions the harness gives the assistant about this app.
    public string ServerInstructions() =>
        $"This server controls {options.DisplayName} on this computer for the person who connected it. " +
        "Call find_tools first, then call_tool with an exact id and schema-shaped input. " +
        (options.Ask is null ? "" : "Use ask for why-questions and multi-step requests. ") +
        $"Every action runs through the app's own checks and appears in its activity log. " +
        (options.Approvals is null ? "" : "Sends and deletions wait for the person's approval in the app; keep the operation_id and retry the same call once they have answered. ") +
        options.Instructions;

    private sealed record RunResult(
        string? State,
        Guid OperationId,
        string Tool,
        JsonElement? Result,
        bool IsError,
        bool WasDispatched,
        string? Instructions)
    {
        /// <summary>
        /// Set only through `with` after a run, by the approval and waiver paths. Null otherwise.
        /// </summary>
        public string? Authority { get; init; }

        public string? InteractionId { get; init; }

        public string? Note { get; init; }
    }

    private sealed record GuardedResult(
        string State,
        Guid OperationId,
        string Tool,
        string? InteractionId,
        bool IsError,
        string? Instructions)
    {
        /// <summary>
        /// A guarded result never ran the tool, so the serialised output always reports
        /// wasDispatched false.
        /// </summary>
        public bool WasDispatched => false;
    }

    /// <summary>
    /// Ranks a tool by the query words found in its id (5 each), its keywords
    /// (3 each) and its description (1 each).
    /// </summary>
    private static int Score(ToolDescriptor tool, string[] terms)
    {
        var id = tool.ToolId.ToLowerInvariant();
        // Keyword phrases are split into single lowercase words. A keyword match must equal a
        // query term exactly, unlike the substring tests on id and description.
        var keywords = tool.Keywords.SelectMany(k => k.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
        var description = tool.Description.ToLowerInvariant();
        // A term found as a substring of the id adds 5, found as an exact keyword word adds 3, and
        // found as a substring of the description adds 1. For example, "contact" matching all
        // three scores 9.
        return terms.Select(t => t.ToLowerInvariant()).Sum(t =>
            (id.Contains(t) ? 5 : 0) + (keywords.Contains(t) ? 3 : 0) + (description.Contains(t) ? 1 : 0));
    }

    private static JsonObject Schema(params (string Name, string Type, string Description, bool Required)[] properties)
    {
        var props = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, type, description, isRequired) in properties)
        {
            props[name] = new JsonObject { ["type"] = type, ["description"] = description };
            if (isRequired)
            {
                required.Add(name);
            }
        }

        // The required array is always present, and empty when no property is required.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["required"] = required
        };
    }
}
