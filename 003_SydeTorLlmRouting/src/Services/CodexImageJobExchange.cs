/*
 * Runs one line-delimited JSON-RPC session with a local CLI, writing requests to the output writer
 * and reading replies and notifications from the input reader. Each public entry point calls Begin
 * first, so an instance serves only one of them, and only once. Requests use fixed ids: 1
 * initialize, 2 the first account read or login start, 3 thread start or the post-login account
 * read, 4 turn start, 5 thread read, 6 the final account read, and 7 config read. ReplyAsync reads
 * until the matching response. Notifications that arrive before a turn exists are queued and later
 * must pass the metadata-only allowlist. After the turn starts they go to a
 * CodexImageJobObservation. TryReadAsync holds the shared buffer state and enforces per-frame,
 * per-session and frame-count limits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.Services;

/// <summary>Owns the exchange after Authority grants one subscription generation.</summary>
public sealed class CodexImageJobExchange
{
    /// <summary>
    /// Limit on one frame's characters, excluding the newline; it is checked before each append, so
    /// an oversized line fails before it is fully buffered.
    /// </summary>
    private const int MaximumFrameCharacters = 18 * 1024 * 1024;
    /// <summary>
    /// Limit on all characters read in the session, counted per buffer fill, so it includes data
    /// read past the last complete frame.
    /// </summary>
    private const long MaximumSessionCharacters = 96L * 1024 * 1024;

    private readonly TextReader input;
    private readonly TextWriter output;
    /// <summary>
    /// Frames without an id that arrive while ReplyAsync waits without an observation; capped at
    /// 128 entries and emptied by DrainMetadataOnly, the thread-start loop or the turn loop.
    /// </summary>
    private readonly Queue<JsonElement> _notifications = new();
    /// <summary>
    /// Read buffer shared across TryReadAsync calls; the characters from _offset up to _available
    /// are read but not yet consumed, so data after one newline carries into the next frame.
    /// </summary>
    private readonly char[] _buffer = new char[8192];
    private int _offset;
    private int _available;
    /// <summary>
    /// Set once the turn is admitted; from then on Observe routes leftover frames here instead of
    /// the metadata-only check.
    /// </summary>
    private CodexImageJobObservation? _observation;
    /// <summary>
    /// Running total of characters read, compared against MaximumSessionCharacters.
    /// </summary>
    private long _characters;
    /// <summary>
    /// Count of complete frames parsed, capped at 8192 in TryReadAsync.
    /// </summary>
    private int _frames;
    /// <summary>
    /// One-shot flag set by Begin; DrainToEndAsync also requires it.
    /// </summary>
    private bool _used;

    public CodexImageJobExchange(TextReader input, TextWriter output)
    {
        this.input = input;
        this.output = output;
    }

    /// <summary>Initializes the exchange and reads the native subscription account metadata.</summary>
    public async Task<CodexImageAccountIdentity> InspectAccountAsync(CancellationToken cancellationToken)
    {
        // Begin, initialize and an account read with id 2; any notification queued during those
        // replies must be account metadata, or the drain throws.
        Begin();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var account = await ReadAccountAsync(2, cancellationToken).ConfigureAwait(false);
        DrainMetadataOnly();
        return account;
    }

    /// <summary>Starts browser sign-in and accepts only an expected authorize URL.</summary>
    public async Task<CodexImageAccountIdentity> EnrollAsync(string expectedCanonicalScopeHash, Func<CodexImageBrowserAuthorization, CancellationToken, Task> browserHandoff, Func<CancellationToken, Task> requireCurrentAuthority, CancellationToken ct)
    {
        // The scope hash must be exactly 64 hex digits of either case; it is later compared to the
        // signed-in account case-insensitively.
        ArgumentNullException.ThrowIfNull(browserHandoff);
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        if (expectedCanonicalScopeHash is not { Length: 64 } || !expectedCanonicalScopeHash.All(Uri.IsHexDigit))
            throw new UnauthorizedAccessException("A current canonical subscription account is required before sign-in.");
        Begin();
        // The authority callback runs before and after every external step, so a lost authority
        // stops the flow at the next step boundary.
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        await InitializeAsync(ct).ConfigureAwait(false);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Uses id 2 for login start; the account read after completion therefore uses id 3.
        await SendAsync(2, "account/login/start", new JsonObject
        {
            ["type"] = "chatgpt",
            ["appBrand"] = "codex",
            ["codexStreamlinedLogin"] = false,
            ["useHostedLoginSuccessPage"] = false
        }, ct).ConfigureAwait(false);
        var start = await ReplyAsync(2, null, ct).ConfigureAwait(false);
        // The start reply must name the chatgpt login type, carry a hyphenated non-empty GUID
        // login id and a string authUrl; the id is kept to match the completion notification.
        if (!start.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "chatgpt"
            || !start.TryGetProperty("loginId", out var loginIdValue) || loginIdValue.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(loginIdValue.GetString(), "D", out var loginId) || loginId == Guid.Empty
            || !start.TryGetProperty("authUrl", out var authorize) || authorize.ValueKind != JsonValueKind.String)
            throw new UnauthorizedAccessException("The official CLI did not return its exact browser sign-in admission.");
        // Only the value returned by CodexImageOAuthAuthorization.Require for the URL is passed to
        // the browser handoff.
        var authorization = CodexImageOAuthAuthorization.Require(authorize.GetString());
        // The queue is emptied and checked before the browser step, so the loop below reads live
        // frames only.
        DrainMetadataOnly();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        await browserHandoff(authorization, ct).ConfigureAwait(false);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        JsonElement frame;
        // Reads raw frames directly rather than through ReplyAsync: any frame with an id is
        // refused, and every notification before the login completion must be metadata-only.
        while (true)
        {
            frame = await ReadAsync(ct).ConfigureAwait(false);
            if (frame.TryGetProperty("id", out _))
                throw new UnauthorizedAccessException("The sign-in exchange requested an unapproved host action.");
            if (!frame.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("The official sign-in notification has no supported method.");
            if (method.GetString() == "account/login/completed") break;
            RequireMetadataOnly(frame);
        }
        // The completion must echo the loginId captured above, which ties it to this sign-in
        // attempt.
        RequireLoginCompletion(frame, loginId);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        var account = await ReadAccountAsync(3, ct).ConfigureAwait(false);
        // A successful sign-in to a different workspace still ends in an exception, so no account
        // is returned.
        if (!account.ScopeHash.Equals(expectedCanonicalScopeHash, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("The signed-in CLI belongs to a different subscription workspace. No image job was started.");
        DrainMetadataOnly();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Final cancellation check, so a cancellation after the last authority check still
        // prevents returning the account.
        ct.ThrowIfCancellationRequested();
        return account;
    }

    /// <summary>The native account plan that was just proved immediately before turn admission.</summary>
    internal string? ObservedPlanType { get; private set; }

    /// <summary>
    /// Rejects duplicate property names first, so each TryGetProperty below sees the only instance
    /// of a name. The jsonrpc field may be absent, but if present it must be the string "2.0".
    /// Params must be an object, and a result or error field marks the frame as a response rather
    /// than a notification.
    /// </summary>
    private static void RequireLoginCompletion(JsonElement frame, Guid loginId)
    {
        var envelope = frame.EnumerateObject().ToArray();
        if (envelope.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != envelope.Length
            || frame.TryGetProperty("result", out _) || frame.TryGetProperty("error", out _)
            || ((frame.TryGetProperty("jsonrpc", out var version)
                && (version.ValueKind != JsonValueKind.String || version.GetString() != "2.0"))
                || (!frame.TryGetProperty("params", out var parameters)
                    || parameters.ValueKind != JsonValueKind.Object)))
            throw new UnauthorizedAccessException("The official sign-in completion is not an exact notification.");
        // Params may hold only the four named keys. For example, {"loginId":"<same
        // GUID>","success":true,"error":null} passes. A success value of the string "true", a
        // different GUID, a non-null error, or an entrypoint other than null or "life_sciences"
        // each fail.
        var result = parameters.EnumerateObject().ToArray();
        if (result.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != result.Length
            || result.Any(p => p.Name is not ("loginId" or "success" or "error" or "onboardingEntrypoint"))
            || !parameters.TryGetProperty("loginId", out var returnedId)
            || returnedId.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(returnedId.GetString(), "D", out var returned) || returned != loginId
            || !parameters.TryGetProperty("success", out var success)
            || success.ValueKind != JsonValueKind.True
            || (parameters.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
            || (parameters.TryGetProperty("onboardingEntrypoint", out var entrypoint)
                && entrypoint.ValueKind != JsonValueKind.Null
                && (entrypoint.ValueKind != JsonValueKind.String || entrypoint.GetString() != "life_sciences")))
            throw new UnauthorizedAccessException("The exact browser sign-in did not complete successfully. No image job was started.");
    }

    /// <summary>Admits exactly one bounded exchange from the externally locked, disposable <c>CODEX_HOME</c>.</summary>
    /// <remarks>
    /// Native <c>account/read</c> proves the expected account and its plan before any thread exists.
    /// With <paramref name="requireEmptyMcpConfiguration"/>, the effective configuration for
    /// <c>ownedDirectory</c> must hold an empty MCP server map and an empty project root marker list.
    /// Every notification after turn admission is passed to the observation, and the completed history
    /// and the account are verified again before the outputs are returned.
    /// </remarks>
    public async Task<IReadOnlyList<CodexImageJobOutput>> GenerateAsync(
        CodexImageAccountIdentity expectedAccount, string ownedDirectory, string nativeModel,
        string prompt, Func<CancellationToken, Task> requireCurrentAuthority,
        Func<string, CancellationToken, Task> prepareOwnedOutputDirectory,
        CancellationToken cancellationToken,
        Func<string, string, CancellationToken, Task>? recordTurnDispatchIntent = null,
        string? requiredPlanType = null,
        bool requireEmptyMcpConfiguration = false)
    {
        // Same one-shot guard; the account read below uses id 2 and records the plan for
        // RequirePlan.
        Begin();
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var accountBefore = await ReadAccountAsync(2, cancellationToken).ConfigureAwait(false);
        // The account read before any thread is created must match the expected identity, and the
        // plan must match when requiredPlanType is given.
        expectedAccount.RequireSame(accountBefore);
        RequirePlan(requiredPlanType);
        DrainMetadataOnly();
        if (requireEmptyMcpConfiguration)
        {
            // Asks for the effective configuration for the owned directory with id 7, an id no
            // other request in this exchange uses.
            await SendAsync(7, "config/read", new JsonObject
            {
                ["includeLayers"] = false, ["cwd"] = ownedDirectory
            }, cancellationToken).ConfigureAwait(false);
            var configuration = await ReplyAsync(7, null, cancellationToken).ConfigureAwait(false);
            // mcp_servers may be absent or an empty object, but project_root_markers must be
            // present as an empty array. So {"project_root_markers":[]} passes, while
            // {"mcp_servers":{}} alone fails.
            if (!configuration.TryGetProperty("config", out var effective)
                || effective.ValueKind != JsonValueKind.Object
                || (effective.TryGetProperty("mcp_servers", out var serversAfter)
                    && (serversAfter.ValueKind != JsonValueKind.Object
                        || serversAfter.EnumerateObject().Any()))
                || (!effective.TryGetProperty("project_root_markers", out var markersAfter)
                    || markersAfter.ValueKind != JsonValueKind.Array
                    || markersAfter.GetArrayLength() != 0))
                throw new UnauthorizedAccessException("The controlled image configuration is not empty of inherited MCP or project discovery.");
            DrainMetadataOnly();
        }
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        // The thread reply is checked by CodexImageJobProtocol.RequireThread before its id is
        // read.
        await SendAsync(3, "thread/start", CodexImageJobProtocol.StartThread(ownedDirectory, nativeModel), cancellationToken).ConfigureAwait(false);
        var thread = await ReplyAsync(3, null, cancellationToken).ConfigureAwait(false);
        CodexImageJobProtocol.RequireThread(thread, ownedDirectory, nativeModel);
        var threadId = thread.GetProperty("thread").GetProperty("id").GetString()!;
        // Notifications queued during thread/start: thread/started for this thread id is skipped,
        // thread/started for any other thread is refused, and anything else must be metadata-only.
        while (_notifications.TryDequeue(out var startNotification))
        {
            if (startNotification.TryGetProperty("method", out var startMethod)
                && startMethod.GetString() == "thread/started"
                && startNotification.GetProperty("params").GetProperty("thread").GetProperty("id").GetString() == threadId)
                continue;
            if (startNotification.TryGetProperty("method", out var preMethod)
                && preMethod.GetString() == "thread/started")
                throw new UnauthorizedAccessException("A different native thread started before this image admission.");
            RequireMetadataOnly(startNotification);
        }
        // The owned output directory is prepared for this thread id before any turn exists.
        await prepareOwnedOutputDirectory(threadId, cancellationToken).ConfigureAwait(false);
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        // When a recorder is supplied, the dispatch intent with the client input id derived from
        // the thread is recorded before turn/start, then authority is checked again.
        if (recordTurnDispatchIntent is not null)
        {
            await recordTurnDispatchIntent(threadId,
                CodexImageJobProtocol.ClientInputId(threadId), cancellationToken).ConfigureAwait(false);
            await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        }
        // Notifications arriving before the turn reply are queued, because no observation exists
        // yet; the turn loop below consumes them first.
        await SendAsync(4, "turn/start", CodexImageJobProtocol.StartTurn(threadId, nativeModel, prompt), cancellationToken).ConfigureAwait(false);
        var turn = await ReplyAsync(4, null, cancellationToken).ConfigureAwait(false);
        var turnId = turn.GetProperty("turn").GetProperty("id").GetString()!;
        CodexImageJobProtocol.RequireId(turnId);
        var observation = new CodexImageJobObservation(threadId, turnId, 1, prompt);
        _observation = observation;

        // Consumes queued frames before live ones, so events keep arrival order. Every frame goes
        // to the observation, and the loop ends at the first frame whose method is turn/completed.
        for (var completed = false; !completed; )
        {
            JsonElement frame;
            if (_notifications.Count > 0)
                frame = _notifications.Dequeue();
            else
                frame = await ReadAsync(cancellationToken).ConfigureAwait(false);
            observation.Observe(frame);
            completed = frame.TryGetProperty("method", out var method)
                && method.GetString() == "turn/completed";
        }
        while (_notifications.TryDequeue(out var trailing))
            observation.Observe(trailing);

        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        // Passing the observation to ReplyAsync sends notifications that arrive during this read
        // straight to it rather than to the queue.
        await SendAsync(5, "thread/read", new JsonObject { ["threadId"] = threadId, ["includeTurns"] = true }, cancellationToken).ConfigureAwait(false);
        observation.VerifyCompletedHistory(await ReplyAsync(5, observation, cancellationToken).ConfigureAwait(false), prompt);
        // The account read is written inline instead of through ReadAccountAsync, so that
        // notifications are routed to the observation.
        await SendAsync(6, "account/read", new JsonObject { ["refreshToken"] = false }, cancellationToken).ConfigureAwait(false);
        var accountAfter = await ReplyAsync(6, observation, cancellationToken).ConfigureAwait(false);
        expectedAccount.RequireSame(CodexImageAccountIdentity.Read(accountAfter));
        // ObservePlan replaces the earlier plan, so the plan check uses the account as read after
        // the turn.
        ObservePlan(accountAfter);
        RequirePlan(requiredPlanType);
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        // Outputs come only from the observation's completion check, after the final authority
        // check.
        return observation.RequireCompleted();
    }

    private void Begin()
    {
        // Any second call on the same instance fails here, whichever public method is used.
        if (_used) throw new InvalidOperationException("A subscription image admission owns only one protocol exchange.");
        _used = true;
    }

    private async Task InitializeAsync(CancellationToken ct)
    {
        // The initialize reply is awaited before the id-less initialized notification is sent.
        await SendAsync(1, "initialize", CodexImageJobProtocol.Initialize(), ct).ConfigureAwait(false);
        await ReplyAsync(1, null, ct).ConfigureAwait(false);
        await WriteAsync(new JsonObject { ["method"] = "initialized" }, ct).ConfigureAwait(false);
    }

    private async Task<CodexImageAccountIdentity> ReadAccountAsync(int id, CancellationToken ct)
    {
        // Notifications arriving during this read are queued for the caller's DrainMetadataOnly.
        await SendAsync(id, "account/read", new JsonObject { ["refreshToken"] = false }, ct).ConfigureAwait(false);
        var result = await ReplyAsync(id, null, ct).ConfigureAwait(false);
        var identity = CodexImageAccountIdentity.Read(result);
        ObservePlan(result);
        return identity;
    }

    private void ObservePlan(JsonElement response)
    {
        // Cleared first, so an account without a string planType leaves no stale plan from an
        // earlier read.
        ObservedPlanType = null;
        if (response.GetProperty("account").TryGetProperty("planType", out var plan)
            && plan.ValueKind == JsonValueKind.String)
        {
            var value = plan.GetString();
            // Plan values are up to 64 ASCII letters, digits, hyphens or underscores; "plus" is
            // kept, while "pro plan" throws because of the space.
            if (value!.Length > 64 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
                throw new InvalidDataException("The native account plan metadata is unsupported.");
            ObservedPlanType = value;
        }
    }

    private void RequirePlan(string? required)
    {
        // A null requirement skips the check. Otherwise the match is exact and ordinal, so a
        // missing observed plan fails.
        if (required is not null && ObservedPlanType != required)
            throw new UnauthorizedAccessException("This subscription plan has not qualified the image-only startup policy.");
    }

    private async Task SendAsync(int id, string method, JsonObject parameters, CancellationToken ct)
    {
        // Request frames carry id, method and params only, with no jsonrpc member.
        await WriteAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters }, ct).ConfigureAwait(false);
    }

    private async Task WriteAsync(JsonObject frame, CancellationToken ct)
    {
        // Each frame is one line, flushed immediately so the CLI sees it without waiting for more
        // output.
        await output.WriteLineAsync(frame.ToJsonString().AsMemory(), ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> ReplyAsync(int id, CodexImageJobObservation? observation, CancellationToken ct)
    {
        // With an observation, queued frames are handed over first, so they are observed before
        // anything read below.
        if (observation is not null)
            while (_notifications.TryDequeue(out var queued))
                observation.Observe(queued);
        while (true)
        {
            var frame = await ReadAsync(ct).ConfigureAwait(false);
            // A frame with both id and method is a request from the CLI and is refused. A response
            // must have an Int32 id equal to the expected one, no error and a result.
            if (frame.TryGetProperty("id", out var rawId))
            {
                if (frame.TryGetProperty("method", out _))
                    throw new UnauthorizedAccessException("The image CLI requested an unapproved host action.");
                if (!rawId.TryGetInt32(out var actual) || actual != id
                    || frame.TryGetProperty("error", out _) || !frame.TryGetProperty("result", out var result))
                    throw new InvalidDataException("The image CLI did not return the exact successful RPC response.");
                return result.Clone();
            }
            if (observation is not null)
                observation.Observe(frame);
            else
            {
                // Without an observation an error notification aborts at once, and the queue stops
                // at 128 frames; the frame that would be the 129th throws.
                if (frame.TryGetProperty("method", out var early) && early.GetString() == "error")
                    throw new InvalidDataException("The image CLI reported a protocol error.");
                if (_notifications.Count >= 128)
                    throw new InvalidDataException("The image CLI exceeded its pending-event bound.");
                _notifications.Enqueue(frame);
            }
        }
    }

    private static void RequireMetadataOnly(JsonElement frame)
    {
        // Accepts either a well-formed disabled remote-control notice or one of the listed account
        // and warning methods; everything else becomes a diagnostic exception.
        if (IsDisabledRemoteControlNotification(frame)) return;
        if (frame.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String
            && method.GetString() is "account/updated" or "account/rateLimits/updated"
                or "account/gatewayOAuth/changed" or "warning" or "deprecationNotice" or "configWarning"
                or "modelProvider/authRecoveryStarted" or "modelProvider/authRecoveryCompleted") return;
        throw RejectedAccountEvent(frame);
    }

    private static bool IsDisabledRemoteControlNotification(JsonElement frame)
        => DisabledRemoteControlIssue(frame) is RemoteShapeIssue.None;

    /// <summary>
    /// Checks run in a fixed order and return the first failure, so a single code both decides
    /// acceptance and appears in diagnostics.
    /// </summary>
    private static RemoteShapeIssue DisabledRemoteControlIssue(JsonElement frame)
    {
        if (frame.ValueKind != JsonValueKind.Object)
            return RemoteShapeIssue.InvalidEnvelope;

        if (!frame.TryGetProperty("method", out var method)
            || method.ValueKind != JsonValueKind.String
            || method.GetString() != "remoteControl/status/changed")
            return RemoteShapeIssue.NotRemoteControl;

        // A remote-control frame carrying an id would be a request or response, not a
        // notification.
        if (frame.TryGetProperty("id", out _)) return RemoteShapeIssue.RequestId;
        var envelopeProperties = frame.EnumerateObject().ToArray();
        if (envelopeProperties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count()
            != envelopeProperties.Length)
            return RemoteShapeIssue.DuplicateEnvelopeField;
        if (frame.TryGetProperty("result", out _) || frame.TryGetProperty("error", out _))
            return RemoteShapeIssue.ResponseField;
        if (frame.TryGetProperty("jsonrpc", out var version)
            && (version.ValueKind != JsonValueKind.String || version.GetString() != "2.0"))
            return RemoteShapeIssue.JsonRpcVersion;
        if (!frame.TryGetProperty("params", out var p))
            return RemoteShapeIssue.MissingParams;
        if (p.ValueKind != JsonValueKind.Object)
            return RemoteShapeIssue.ParamsType;
        var properties = p.EnumerateObject().ToArray();
        if (properties.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count()
            != properties.Length)
            return RemoteShapeIssue.DuplicateParameter;
        if (properties.Any(x => x.Name is not
            ("status" or "installationId" or "serverName" or "environmentId")))
            return RemoteShapeIssue.UnknownParameter;

        // A field passes only when present, a string, and at most 512 characters; installationId
        // and serverName are both required.
        static bool IsBoundedString(JsonElement value, string name)
            => value.TryGetProperty(name, out var property)
                && property.ValueKind == JsonValueKind.String
                && property.GetString()?.Length <= 512;

        if (!p.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String
            || status.GetString() != "disabled")
            return RemoteShapeIssue.Status;
        if (!IsBoundedString(p, "installationId")) return RemoteShapeIssue.InstallationIdString;
        if (!IsBoundedString(p, "serverName")) return RemoteShapeIssue.ServerNameString;
        // environmentId may be absent or null, but any other value is refused.
        if (p.TryGetProperty("environmentId", out var environment)
            && environment.ValueKind != JsonValueKind.Null)
            return RemoteShapeIssue.EnvironmentAuthority;
        return RemoteShapeIssue.None;
    }

    private static UnauthorizedAccessException RejectedAccountEvent(JsonElement frame)
    {
        var method = frame.TryGetProperty("method", out var rawMethod)
            && rawMethod.ValueKind == JsonValueKind.String ? rawMethod.GetString() : null;
        // Only allowlisted method names are echoed; any other method reads "unknown".
        string methodName = method switch
        {
            "thread/started" or "turn/started" or "thread/status/changed" or "thread/readState/changed"
            or "turn/completed" or "item/started" or "item/completed" or "hook/started"
            or "hook/completed" or "fs/changed" or "windows/worldWritableWarning"
            or "remoteControl/status/changed" or "mcpServer/startupStatus/updated"
            or "mcpServer/event/stream/notification" or "app/list/updated"
            or "externalAgentConfig/import/progress" or "externalAgentConfig/import/completed"
            or "project/changed" or "skills/changed" or "guardianWarning"
            or "windowsSandbox/setupCompleted" or "account/login/completed" => method,
            _ => "unknown"
        };
        var itemKind = "absent";
        // Item types are echoed only from a fixed list; other strings give "unknown" and a missing
        // item gives "absent".
        if (frame.TryGetProperty("params", out var rawParams) && rawParams.ValueKind == JsonValueKind.Object
            && rawParams.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
            itemKind = type.GetString() is "userMessage" or "hookPrompt" or "agentMessage" or "plan"
            or "reasoning" or "webSearch" or "commandExecution" or "fileChange" or "mcpToolCall"
            or "dynamicToolCall" or "subAgentActivity" or "functionCallOutput" or "imageView"
            or "imageGeneration" or "enteredReviewMode" or "exitedReviewMode" or "contextCompaction"
            or "sleep" or "collabAgentToolCall" ? type.GetString()! : "unknown";
        // A SHA-256 hex of the raw method lets distinct unknown methods be told apart without
        // echoing their text; "foo/bar" shows method=unknown plus its digest.
        var methodDigest = method is null ? "absent" : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(method)));
        var remoteStatus = "notApplicable";
        // The remote status is echoed only when it is one of four known values.
        if (method == "remoteControl/status/changed")
            remoteStatus = frame.TryGetProperty("params", out var remoteParams)
                && remoteParams.ValueKind == JsonValueKind.Object
                && remoteParams.TryGetProperty("status", out var remoteState)
                && remoteState.ValueKind == JsonValueKind.String
                && remoteState.GetString() is "disabled" or "connecting" or "connected" or "errored"
                ? remoteState.GetString()! : "unknown";
        var remoteShape = method == "remoteControl/status/changed" ? RemoteShapeDiagnostic(frame) : "notApplicable";
        return new UnauthorizedAccessException("The account-only exchange rejected a native event " +
            $"(method={methodName}; methodSha256={methodDigest}; itemKind={itemKind}; remoteStatus={remoteStatus}; remoteShape={remoteShape}).");
    }

    private static string RemoteShapeDiagnostic(JsonElement frame)
    {
        var issue = DisabledRemoteControlIssue(frame);
        bool hasId = frame.TryGetProperty("id", out _);
        // Falls back to a default JsonElement, whose kind is Undefined, so Classify reports
        // "absent" when params is missing or not an object.
        var parameters = frame.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object
            ? p : default;
        (string kind, int length) Classify(string name) => parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty(name, out var value)
            ? ("absent", -1)
            : value.ValueKind switch
            {
                JsonValueKind.String => ("string", value.GetString()!.Length),
                JsonValueKind.Null => ("null", -1),
                _ => ("other", -1)
            };
        var installation = Classify("installationId");
        var server = Classify("serverName");
        var environment = Classify("environmentId");
        // Unexpected field names from the envelope and params are prefixed by location, sorted
        // ordinally and hashed, so the digest does not depend on field order.
        var unknown = frame.EnumerateObject()
            .Where(x => x.Name is not ("method" or "params" or "jsonrpc" or "id"))
            .Select(x => $"envelope:{x.Name}")
            .ToList();
        if (parameters.ValueKind == JsonValueKind.Object)
            unknown.AddRange(parameters.EnumerateObject()
                .Where(x => x.Name is not ("status" or "installationId" or "serverName" or "environmentId"))
                .Select(x => $"params:{x.Name}"));
        // With no unexpected fields the digest reads "absent".
        var unknownDigest = unknown.Count == 0 ? "absent"
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", unknown.Order(StringComparer.Ordinal)))));
        return $"{issue}; hasId={hasId}; installationKind={installation.kind}; installationLength={installation.length}; serverKind={server.kind}; serverLength={server.length}; environmentKind={environment.kind}; unknownFieldsSha256={unknownDigest}";
    }

    private void DrainMetadataOnly()
    {
        while (_notifications.TryDequeue(out var frame)) RequireMetadataOnly(frame);
    }

    private async Task<JsonElement> ReadAsync(CancellationToken ct)
    {
        var frame = await TryReadAsync(ct).ConfigureAwait(false);
        // Reaching the end of the stream anywhere inside the protocol is an error; only
        // DrainToEndAsync accepts it.
        if (frame is null) throw new EndOfStreamException("The image CLI ended before its exact protocol proof.");
        return frame.Value;
    }

    /// <summary>Consumes remaining bounded frames so one owned directory has one idempotent final sequencing pass.</summary>
    internal async Task DrainToEndAsync(CancellationToken ct)
    {
        // Requires a started exchange, then observes queued frames and every remaining frame until
        // the stream ends at a frame boundary.
        if (!_used) throw new InvalidOperationException("No image protocol exchange was admitted.");
        while (_notifications.TryDequeue(out var queued)) Observe(queued);
        while (await TryReadAsync(ct).ConfigureAwait(false) is { } frame) Observe(frame);
    }

    private async Task<JsonElement?> TryReadAsync(CancellationToken ct)
    {
        var line = new StringBuilder();
        while (true)
        {
            // Refills only when every buffered character is consumed, and resets _offset for the
            // new chunk.
            if (_offset == _available)
            {
                _available = await input.ReadAsync(_buffer.AsMemory(), ct).ConfigureAwait(false);
                _offset = 0;
                // End of stream with nothing pending returns null; a partial line without a
                // newline throws.
                if (_available == 0)
                    return line.Length == 0 ? null : throw new EndOfStreamException("The image CLI ended inside a protocol frame.");
                // The session budget is counted per chunk, so it can trip while the current frame
                // is still incomplete.
                _characters += _available;
                if (_characters > MaximumSessionCharacters)
                    throw new InvalidDataException("The image CLI exceeded its protocol character budget.");
            }
            // Searches only the unconsumed part of the buffer for the frame terminator.
            var newline = Array.IndexOf(_buffer, '\n', _offset, _available - _offset);
            var end = newline < 0 ? _available : newline;
            // A line that reaches MaximumFrameCharacters + 1 characters across any number of
            // chunks throws before that chunk is appended.
            if (line.Length + end - _offset > MaximumFrameCharacters)
                throw new InvalidDataException("The image CLI exceeded its protocol frame bound.");
            line.Append(_buffer, _offset, end - _offset);
            // Moves past the newline, so the next call resumes at the start of the following
            // frame.
            _offset = newline < 0 ? _available : newline + 1;
            if (newline >= 0) break;
        }
        // Counts complete frames, including empty lines, before parsing.
        if (++_frames > 8192) throw new InvalidDataException("The image CLI exceeded its protocol event bound.");
        // The root is cloned because the document is disposed when this method returns.
        using var document = JsonDocument.Parse(line.ToString(), new JsonDocumentOptions { MaxDepth = 64 });
        return document.RootElement.Clone();
    }

    private void Observe(JsonElement frame)
    {
        // After the exchange, any response frame is refused; before a turn exists, frames must be
        // metadata-only.
        if (frame.TryGetProperty("id", out _))
            throw new InvalidDataException("Unexpected RPC response after the admitted exchange.");
        if (_observation is null) RequireMetadataOnly(frame);
        else _observation.Observe(frame);
    }

    /// <summary>
    /// Values follow the order of checks in DisabledRemoteControlIssue; None means the notice is
    /// accepted, and the names appear in diagnostic messages.
    /// </summary>
    private enum RemoteShapeIssue
    {
        None = 0,
        NotRemoteControl = 1,
        InvalidEnvelope = 2,
        RequestId = 3,
        DuplicateEnvelopeField = 4,
        ResponseField = 5,
        JsonRpcVersion = 6,
        MissingParams = 7,
        ParamsType = 8,
        DuplicateParameter = 9,
        UnknownParameter = 10,
        Status = 11,
        InstallationIdString = 12,
        ServerNameString = 13,
        EnvironmentAuthority = 14
    }
}
