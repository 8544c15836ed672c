/*
 * Runs one newline-delimited JSON-RPC conversation with a Codex app-server child process, reading
 * replies from `input` and writing requests to `output`. Each instance allows exactly one of its
 * three entry points: browser sign-in enrollment, account inspection, or one image-generation
 * turn. `DrainToEndAsync` can then consume whatever the process still emits. Every entry point
 * sends `initialize` first and then uses fixed request ids. Notifications that arrive while a
 * reply is awaited are queued. They must later pass an allowlist of account metadata, unless an
 * image observation is active, in which case they are handed to it. Reads are buffered and capped
 * per frame, per session and by frame count.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace SydeTor.LlmRouting.Services;

public sealed class CodexImageJobExchange(TextReader input, TextWriter output)
{
    /// <summary>
    /// Primary-constructor capture; the exchange writes requests to `output` and reads every frame
    /// from `input`, one JSON object per line.
    /// </summary>
    private readonly TextReader input = input;
    private readonly TextWriter output = output;
    /// <summary>
    /// Caps one line at 18 MiB of characters. The check happens before appending, so an oversized
    /// frame is refused without being fully buffered.
    /// </summary>
    private const int MaximumFrameCharacters = 18 * 1024 * 1024;
    /// <summary>
    /// Total characters read across the whole session, newlines included, may not exceed 96 MiB;
    /// `TryReadAsync` checks this after every refill.
    /// </summary>
    private const long MaximumSessionCharacters = 96L * 1024 * 1024;
    /// <summary>
    /// Notifications that `ReplyAsync` set aside while waiting for a reply with no observation.
    /// Each entry point drains them before moving on, and `ReplyAsync` caps the queue at 128.
    /// </summary>
    private readonly Queue<JsonElement> _notifications = new();
    private long _characters;
    private int _frames;
    /// <summary>
    /// Set by `Begin`, so a second entry-point call on the same instance throws instead of reusing
    /// a half-consumed stream.
    /// </summary>
    private bool _used;
    /// <summary>
    /// Read window shared across calls: characters from `_offset` up to `_available` are unread. A
    /// later frame may already sit in the buffer after the newline of the previous one.
    /// </summary>
    private readonly char[] _buffer = new char[8192];
    private int _offset;
    private int _available;
    /// <summary>
    /// Set only once `GenerateAsync` has a turn id. From then on, `DrainToEndAsync` routes trailing
    /// notifications to it instead of the metadata allowlist.
    /// </summary>
    private CodexImageJobObservation? _observation;
    /// <summary>
    /// Reflects the latest `account/read` reply only; `ObservePlan` resets it to null before each
    /// parse.
    /// </summary>
    internal string? ObservedPlanType { get; private set; }

    public async Task<CodexImageAccountIdentity> EnrollAsync(
        string expectedCanonicalScopeHash,
        Func<CodexImageBrowserAuthorization, CancellationToken, Task> browserHandoff,
        Func<CancellationToken, Task> requireCurrentAuthority,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(browserHandoff);
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        // The scope hash must be exactly 64 hex digits, for example a SHA-256 rendered in hex. A
        // 63-character or non-hex value is refused before any frame is written.
        if (expectedCanonicalScopeHash is not { Length: 64 } ||
            !expectedCanonicalScopeHash.All(Uri.IsHexDigit))
        {
            throw new UnauthorizedAccessException(
                "A current canonical subscription account is required before sign-in.");
        }
        Begin();
        // The authority callback runs between every protocol step, so losing authority at any
        // point stops the sign-in before the next request.
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        await InitializeAsync(ct).ConfigureAwait(false);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Request id 2 is the login start here. `InspectAccountAsync` and `GenerateAsync` use 2
        // for `account/read` instead, because each instance carries only one flow.
        await SendAsync(2, "account/login/start", new JsonObject
        {
            ["type"] = "chatgpt",
            ["appBrand"] = "codex",
            ["codexStreamlinedLogin"] = false,
            ["useHostedLoginSuccessPage"] = false
        }, ct).ConfigureAwait(false);
        var login = await ReplyAsync(2, null, ct).ConfigureAwait(false);
        // The reply must name type `chatgpt`, a non-empty GUID in hyphenated `D` form, and a
        // string `authUrl`. The URL is then validated by `CodexImageOAuthAuthorization.Require`
        // before it is handed to the browser.
        if (!login.TryGetProperty("type", out var type) ||
            type.ValueKind != JsonValueKind.String ||
            type.GetString() != "chatgpt" ||
            !login.TryGetProperty("loginId", out var identifier) ||
            identifier.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(identifier.GetString(), "D", out var loginId) ||
            loginId == Guid.Empty ||
            !login.TryGetProperty("authUrl", out var authorization) ||
            authorization.ValueKind != JsonValueKind.String)
        {
            throw new UnauthorizedAccessException(
                "The official CLI did not return its exact browser sign-in admission.");
        }
        var consentedAccountAuthorization =
            CodexImageOAuthAuthorization.Require(authorization.GetString()!);
        // Notifications queued while waiting for the login reply are checked now, before the
        // browser step, so a disallowed event aborts before the user is sent anywhere.
        DrainMetadataOnly();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        await browserHandoff(consentedAccountAuthorization, ct).ConfigureAwait(false);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        JsonElement message;
        // Reads frames directly from the stream until the login completion arrives. Any frame with
        // an `id`, whether a request or a stray response, ends the sign-in, and every other
        // notification must be allowlisted metadata.
        while (true)
        {
            message = await ReadAsync(ct).ConfigureAwait(false);
            if (message.TryGetProperty("id", out _))
                throw new UnauthorizedAccessException(
                    "The sign-in exchange requested an unapproved host action.");
            if (!message.TryGetProperty("method", out var name) ||
                name.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(
                    "The official sign-in notification has no supported method.");
            }
            if (name.GetString() == "account/login/completed")
                break;
            RequireMetadataOnly(message);
        }
        // The completion must carry the same login id returned by the start reply. A completion
        // for a different login attempt is rejected.
        RequireLoginCompletion(message, loginId);
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Id 3 follows ids 1 and 2 used above. The account is read fresh after sign-in so its
        // scope hash reflects the account that actually logged in.
        var enrolled = await ReadAccountAsync(3, ct).ConfigureAwait(false);
        // Case-insensitive, so an upper-case expected hash matches a lower-case reported one.
        if (!enrolled.ScopeHash.Equals(
            expectedCanonicalScopeHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "The signed-in CLI belongs to a different subscription workspace. " +
                "No image job was started.");
        }
        DrainMetadataOnly();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Cancellation is checked once more so a cancel that lands after the last callback still
        // prevents returning an identity.
        ct.ThrowIfCancellationRequested();
        return enrolled;
    }

    /// <summary>
    /// Accepts only a bare notification. The envelope has unique names, no `result` or `error`, and
    /// an optional `jsonrpc` that must be "2.0". Params may hold only `loginId`, `success`, `error`
    /// and `onboardingEntrypoint`. `success` must be literal true, `error` absent or null, and
    /// `onboardingEntrypoint` absent, null or `life_sciences`.
    /// </summary>
    private static void RequireLoginCompletion(
        JsonElement frame,
        Guid expectedLoginId)
    {
        // `JsonElement` lookup returns only one value for a repeated key, so duplicates are
        // detected by comparing the enumerated count with the distinct-name count. For example,
        // two `loginId` keys give 2 names but 1 distinct.
        var envelope = frame.EnumerateObject().ToArray();
        if (envelope
                .Select(property => property.Name)
                .Distinct(StringComparer.Ordinal)
                .Count() != envelope.Length ||
            frame.TryGetProperty("result", out _) ||
            frame.TryGetProperty("error", out _) ||
            (frame.TryGetProperty("jsonrpc", out var version) &&
                (version.ValueKind != JsonValueKind.String ||
                    version.GetString() != "2.0")) ||
            !frame.TryGetProperty("params", out var parameters) ||
            parameters.ValueKind != JsonValueKind.Object)
        {
            throw new UnauthorizedAccessException(
                "The official sign-in completion is not an exact notification.");
        }
        var values = parameters.EnumerateObject().ToArray();
        if (values
                .Select(property => property.Name)
                .Distinct(StringComparer.Ordinal)
                .Count() != values.Length ||
            values.Any(property => property.Name is not (
                "loginId" or "success" or "error" or "onboardingEntrypoint")) ||
            !parameters.TryGetProperty("loginId", out var identifier) ||
            identifier.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(identifier.GetString(), "D", out var loginId) ||
            loginId != expectedLoginId ||
            !parameters.TryGetProperty("success", out var success) ||
            success.ValueKind != JsonValueKind.True ||
            (parameters.TryGetProperty("error", out var error) &&
                error.ValueKind != JsonValueKind.Null) ||
            (parameters.TryGetProperty(
                    "onboardingEntrypoint",
                    out var entrypoint) &&
                entrypoint.ValueKind != JsonValueKind.Null &&
                (entrypoint.ValueKind != JsonValueKind.String ||
                    entrypoint.GetString() != "life_sciences")))
        {
            throw new UnauthorizedAccessException(
                "The exact browser sign-in did not complete successfully. " +
                "No image job was started.");
        }
    }

    /// <summary>Read the exact account admitted by the official Codex app-server.</summary>
    public async Task<CodexImageAccountIdentity> InspectAccountAsync(
        CancellationToken cancellationToken)
    {
        // Shortest flow: `initialize` (id 1), then `account/read` (id 2), then a metadata check of
        // anything queued meanwhile.
        Begin();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var account = await ReadAccountAsync(2, cancellationToken).ConfigureAwait(false);
        DrainMetadataOnly();
        return account;
    }

    /// <summary>Run one image turn for the expected account through the official Codex app-server.</summary>
    public async Task<IReadOnlyList<CodexImageJobOutput>> GenerateAsync(
        CodexImageAccountIdentity expectedAccount,
        string ownedDirectory,
        string nativeModel,
        string prompt,
        Func<CancellationToken, Task> requireCurrentAuthority,
        Func<string, CancellationToken, Task> prepareOwnedOutputDirectory,
        CancellationToken cancellationToken,
        Func<string, string, CancellationToken, Task>? recordTurnDispatchIntent = null,
        string? requiredPlanType = null,
        bool requireEmptyMcpConfiguration = false)
    {
        // Request ids in this flow are 1 `initialize`, 2 `account/read`, 7 optional `config/read`,
        // 3 `thread/start`, 4 `turn/start`, 5 `thread/read` and 6 the closing `account/read`.
        Begin();
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var before = await ReadAccountAsync(2, cancellationToken).ConfigureAwait(false);
        // The account is compared with the expected identity both before the thread starts and
        // after the turn finishes (id 6), so a switch in between is caught.
        expectedAccount.RequireSame(before);
        // When `requiredPlanType` is given, an account whose `planType` is missing or not a string
        // fails here, because `ObservedPlanType` is then null.
        RequirePlan(requiredPlanType);
        DrainMetadataOnly();
        if (requireEmptyMcpConfiguration)
        {
            await SendAsync(7, "config/read",
                new JsonObject
                {
                    ["includeLayers"] = false,
                    ["cwd"] = ownedDirectory
                },
                cancellationToken).ConfigureAwait(false);
            var configuration = await ReplyAsync(7, null, cancellationToken)
                .ConfigureAwait(false);
            // Passes only when the effective config has no `mcp_servers` or an empty object, and
            // has `project_root_markers` present as an empty array. A missing markers array fails,
            // as does `["x"]`.
            if (!configuration.TryGetProperty("config", out var effective) ||
                effective.ValueKind != JsonValueKind.Object ||
                (effective.TryGetProperty("mcp_servers", out var servers) &&
                    (servers.ValueKind != JsonValueKind.Object ||
                        servers.EnumerateObject().Any())) ||
                (!effective.TryGetProperty("project_root_markers", out var markers) ||
                    markers.ValueKind != JsonValueKind.Array ||
                    markers.GetArrayLength() != 0))
            {
                throw new UnauthorizedAccessException(
                    "The controlled image configuration is not empty of inherited MCP " +
                    "or project discovery.");
            }
            DrainMetadataOnly();
        }
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);

        await SendAsync(3, "thread/start",
            CodexImageJobProtocol.StartThread(ownedDirectory, nativeModel),
            cancellationToken).ConfigureAwait(false);
        var thread = await ReplyAsync(3, null, cancellationToken).ConfigureAwait(false);
        CodexImageJobProtocol.RequireThread(thread, ownedDirectory, nativeModel);
        var threadId = thread.GetProperty("thread").GetProperty("id").GetString()!;
        // Notifications queued during `thread/start` are checked here. A `thread/started` event
        // must name the thread just returned, and anything else must be allowlisted metadata.
        while (_notifications.TryDequeue(out var notification))
        {
            if (notification.TryGetProperty("method", out var method) &&
                method.GetString() == "thread/started")
            {
                if (notification.GetProperty("params").GetProperty("thread")
                    .GetProperty("id").GetString() != threadId)
                    throw new UnauthorizedAccessException(
                        "A different native thread started before this image admission.");
                continue;
            }
            RequireMetadataOnly(notification);
        }
        // The output directory is prepared only once the native thread id is known, since the
        // callback receives that id.
        await prepareOwnedOutputDirectory(threadId, cancellationToken)
            .ConfigureAwait(false);
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        // The dispatch intent is recorded before `turn/start` is sent, with the client input id
        // derived from the thread id. It is followed by another authority check because the
        // callback may take time.
        if (recordTurnDispatchIntent is not null)
        {
            await recordTurnDispatchIntent(
                threadId,
                CodexImageJobProtocol.ClientInputId(threadId),
                cancellationToken).ConfigureAwait(false);
            await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        }
        await SendAsync(4, "turn/start",
            CodexImageJobProtocol.StartTurn(
                threadId, nativeModel, prompt),
            cancellationToken).ConfigureAwait(false);
        // No observation exists yet, so notifications that arrive before the turn reply are queued
        // (up to 128) and replayed into the observation by the loop below.
        var turn = await ReplyAsync(4, null, cancellationToken).ConfigureAwait(false);
        var turnId = turn.GetProperty("turn").GetProperty("id").GetString()!;
        CodexImageJobProtocol.RequireId(turnId);
        var observation = new CodexImageJobObservation(
            threadId, turnId, 1, prompt);
        _observation = observation;
        bool complete;
        // Queued notifications are consumed first so events keep their arrival order, then the
        // stream is read. Every frame, including `turn/completed` itself, goes to the observation.
        do
        {
            var message = _notifications.Count > 0
                ? _notifications.Dequeue()
                : await ReadAsync(cancellationToken).ConfigureAwait(false);
            observation.Observe(message);
            complete = message.TryGetProperty("method", out var method) &&
                method.GetString() == "turn/completed";
        } while (!complete);

        // If `turn/completed` was reached while items were still queued, the rest of the queue is
        // also observed before history is read.
        while (_notifications.TryDequeue(out var pending))
            observation.Observe(pending);
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        await SendAsync(5, "thread/read",
            new JsonObject { ["threadId"] = threadId, ["includeTurns"] = true },
            cancellationToken).ConfigureAwait(false);
        // Passing the observation makes `ReplyAsync` route notifications that interleave with the
        // reply to it instead of queueing them.
        observation.VerifyCompletedHistory(
            await ReplyAsync(5, observation, cancellationToken)
                .ConfigureAwait(false),
            prompt);
        await SendAsync(6, "account/read",
            new JsonObject { ["refreshToken"] = false },
            cancellationToken).ConfigureAwait(false);
        var portableAccount = await ReplyAsync(6, observation, cancellationToken)
            .ConfigureAwait(false);
        expectedAccount.RequireSame(
            CodexImageAccountIdentity.Read(portableAccount));
        ObservePlan(portableAccount);
        RequirePlan(requiredPlanType);
        await requireCurrentAuthority(cancellationToken).ConfigureAwait(false);
        return observation.RequireCompleted();
    }

    /// <summary>
    /// Guards every entry point and `DrainToEndAsync`'s precondition. The flag is set before any
    /// I/O, so a failed exchange also consumes the instance.
    /// </summary>
    private void Begin()
    {
        if (_used)
            throw new InvalidOperationException(
                "A subscription image admission owns only one protocol exchange.");
        _used = true;
    }

    private async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The `initialize` reply content is discarded; only its success matters. The `initialized`
        // notification is sent afterwards without an id, so no reply is awaited for it.
        await SendAsync(1, "initialize", CodexImageJobProtocol.Initialize(), cancellationToken)
            .ConfigureAwait(false);
        await ReplyAsync(1, null, cancellationToken).ConfigureAwait(false);
        await WriteAsync(new JsonObject { ["method"] = "initialized" }, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<CodexImageAccountIdentity> ReadAccountAsync(
        int id,
        CancellationToken cancellationToken)
    {
        await SendAsync(id, "account/read", new JsonObject { ["refreshToken"] = false },
            cancellationToken).ConfigureAwait(false);
        var portableAccount = await ReplyAsync(id, null, cancellationToken)
            .ConfigureAwait(false);
        var identity = CodexImageAccountIdentity.Read(portableAccount);
        ObservePlan(portableAccount);
        return identity;
    }

    private void ObservePlan(JsonElement response)
    {
        // Reset first, so a reply without a string `planType` clears a value from an earlier read
        // instead of leaving it in place.
        ObservedPlanType = null;
        // `GetProperty` throws if the reply has no `account` member. Plan identifiers are limited
        // to 64 ASCII letters, digits, `-` or `_`.
        if (response.GetProperty("account").TryGetProperty(
                "planType", out var plan) && plan.ValueKind == JsonValueKind.String)
        {
            var identifier = plan.GetString()!;
            if (identifier.Length > 64 ||
                identifier.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                    character is not ('-' or '_')))
                throw new InvalidDataException(
                    "The native account plan metadata is unsupported.");
            ObservedPlanType = identifier;
        }
    }

    private void RequirePlan(string? required)
    {
        // A null requirement disables the check. Otherwise matching is exact and case-sensitive.
        if (required is not null && ObservedPlanType != required)
            throw new UnauthorizedAccessException(
                "This subscription plan has not qualified the image-only startup policy.");
    }

    private async Task SendAsync(
        int id,
        string method,
        JsonObject parameters,
        CancellationToken cancellationToken)
    {
        await WriteAsync(new JsonObject
        {
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteAsync(
        JsonObject frame,
        CancellationToken cancellationToken)
    {
        // One JSON object per line, flushed immediately so the child process sees the request
        // before this side blocks waiting for its reply.
        await output.WriteLineAsync(frame.ToJsonString().AsMemory(), cancellationToken)
            .ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the `result` of the first frame carrying an `id`. The id must match, there must be
    /// no `error`, and a frame with both `id` and `method` (a request from the server) is refused.
    /// Frames without an id go to the observation when one is given. Otherwise an `error`
    /// notification fails at once, and any other notification is queued.
    /// </summary>
    private async Task<JsonElement> ReplyAsync(
        int id,
        CodexImageJobObservation? observation,
        CancellationToken cancellationToken)
    {
        // Anything queued earlier is observed first, so the observation sees events in the order
        // they arrived.
        if (observation is not null)
            while (_notifications.TryDequeue(out var queued))
                observation.Observe(queued);
        while (true)
        {
            var message = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (message.TryGetProperty("id", out var received))
            {
                if (message.TryGetProperty("method", out _))
                    throw new UnauthorizedAccessException(
                        "The image CLI requested an unapproved host action.");
                // The id must be an integer equal to the awaited one. For example, a reply with
                // `"id": "3"` or `4` while awaiting 3 fails.
                if (!received.TryGetInt32(out var receivedId) ||
                    receivedId != id ||
                    message.TryGetProperty("error", out _) ||
                    !message.TryGetProperty("result", out var result))
                    throw new InvalidDataException(
                        "The image CLI did not return the exact successful RPC response.");
                // Cloned so the returned element stays valid independently of the frame it came
                // from.
                return result.Clone();
            }
            if (observation is not null)
            {
                observation.Observe(message);
                continue;
            }
            if (message.TryGetProperty("method", out var method) &&
                method.GetString() == "error")
                throw new InvalidDataException(
                    "The image CLI reported a protocol error.");
            // At 128 pending notifications the exchange fails instead of buffering without limit.
            if (_notifications.Count >= 128)
                throw new InvalidDataException(
                    "The image CLI exceeded its pending-event bound.");
            _notifications.Enqueue(message);
        }
    }

    /// <summary>
    /// Allowlist applied to queued notifications outside an image observation: account, rate-limit,
    /// gateway OAuth, warning and auth-recovery methods, plus a remote-control status that is
    /// exactly disabled. Anything else throws a diagnostic that carries no raw text.
    /// </summary>
    private static void RequireMetadataOnly(JsonElement frame)
    {
        if (IsDisabledRemoteControlNotification(frame))
            return;
        var metadata = frame.TryGetProperty("method", out var method) &&
            method.ValueKind == JsonValueKind.String &&
            method.GetString() is
                "account/updated" or "account/rateLimits/updated" or
                "account/gatewayOAuth/changed" or "warning" or
                "deprecationNotice" or "configWarning" or
                "modelProvider/authRecoveryStarted" or
                "modelProvider/authRecoveryCompleted";
        if (!metadata)
            throw RejectedAccountEvent(frame);
    }

    // Only an exact disabled remote-control status is tolerated.
    // Connecting/connected/errored and every host action stay denied.
    private static bool IsDisabledRemoteControlNotification(JsonElement frame) =>
        DisabledRemoteControlIssue(frame) == RemoteShapeIssue.None;

    /// <summary>
    /// One value per check in `DisabledRemoteControlIssue`, in the order those checks run, so the
    /// diagnostic names the first failing rule.
    /// </summary>
    private enum RemoteShapeIssue
    {
        None,
        NotRemoteControl,
        InvalidEnvelope,
        RequestId,
        DuplicateEnvelopeField,
        ResponseField,
        JsonRpcVersion,
        MissingParams,
        ParamsType,
        DuplicateParameter,
        UnknownParameter,
        Status,
        InstallationIdString,
        ServerNameString,
        EnvironmentAuthority
    }

    /// <summary>
    /// Accepts `remoteControl/status/changed` only as a notification with unique fields, no
    /// `result`/`error`, and optional `jsonrpc` of "2.0". Params may contain only the four listed
    /// names. `status` must be "disabled", `installationId` and `serverName` must be strings of at
    /// most 512 characters, and `environmentId` must be absent or null.
    /// </summary>
    private static RemoteShapeIssue DisabledRemoteControlIssue(JsonElement frame)
    {
        if (frame.ValueKind != JsonValueKind.Object)
            return RemoteShapeIssue.InvalidEnvelope;
        if (!frame.TryGetProperty("method", out var method) ||
            method.ValueKind != JsonValueKind.String ||
            method.GetString() != "remoteControl/status/changed")
            return RemoteShapeIssue.NotRemoteControl;
        if (frame.TryGetProperty("id", out _))
            return RemoteShapeIssue.RequestId;
        var envelope = frame.EnumerateObject().ToArray();
        if (envelope
                .Select(property => property.Name)
                .Distinct(StringComparer.Ordinal)
                .Count() != envelope.Length)
            return RemoteShapeIssue.DuplicateEnvelopeField;
        if (frame.TryGetProperty("result", out _) || frame.TryGetProperty("error", out _))
            return RemoteShapeIssue.ResponseField;
        if (frame.TryGetProperty("jsonrpc", out var version) &&
            (version.ValueKind != JsonValueKind.String || version.GetString() != "2.0"))
            return RemoteShapeIssue.JsonRpcVersion;
        if (!frame.TryGetProperty("params", out var parameters))
            return RemoteShapeIssue.MissingParams;
        if (parameters.ValueKind != JsonValueKind.Object)
            return RemoteShapeIssue.ParamsType;
        var values = parameters.EnumerateObject().ToArray();
        if (values
                .Select(property => property.Name)
                .Distinct(StringComparer.Ordinal)
                .Count() != values.Length)
            return RemoteShapeIssue.DuplicateParameter;
        if (values.Any(property => property.Name is not (
                "status" or "installationId" or "serverName" or "environmentId")))
            return RemoteShapeIssue.UnknownParameter;
        if (!parameters.TryGetProperty("status", out var status) ||
            status.ValueKind != JsonValueKind.String ||
            status.GetString() != "disabled")
            return RemoteShapeIssue.Status;
        // Absence also fails, so both `installationId` and `serverName` are required, unlike the
        // optional `environmentId`.
        static bool IsBoundedString(JsonElement value, string name) =>
            value.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String &&
            property.GetString() is { Length: <= 512 };
        if (!IsBoundedString(parameters, "installationId"))
            return RemoteShapeIssue.InstallationIdString;
        if (!IsBoundedString(parameters, "serverName"))
            return RemoteShapeIssue.ServerNameString;
        if (parameters.TryGetProperty("environmentId", out var environment) &&
            environment.ValueKind != JsonValueKind.Null)
            return RemoteShapeIssue.EnvironmentAuthority;
        return RemoteShapeIssue.None;
    }

    /// <summary>
    /// Describe a rejected native event by bounded families and digests,
    /// without retaining its text.
    /// </summary>
    private static UnauthorizedAccessException RejectedAccountEvent(
        JsonElement frame)
    {
        // A non-string or missing method counts as null, which later yields family `unknown` and
        // digest `absent`.
        var rawMethod = frame.TryGetProperty("method", out var method) &&
            method.ValueKind == JsonValueKind.String ? method.GetString() : null;
        // Only known native method families may enter product logs. A method
        // is local IPC data, not receipt evidence, and may contain uploaded
        // filenames or other attacker-influenced text.
        var family = rawMethod switch
        {
            "thread/started" or "turn/started" or "turn/completed" or
            "item/started" or "item/completed" or "hook/started" or
            "hook/completed" or "skills/changed" or "thread/status/changed" or
            "thread/readState/changed" or "app/list/updated" or
            "remoteControl/status/changed" or "windows/worldWritableWarning" or
            "mcpServer/startupStatus/updated" or
            "mcpServer/event/stream/notification" or
            "externalAgentConfig/import/progress" or "project/changed" or
            "guardianWarning" or "fs/changed" or "windowsSandbox/setupCompleted" or
            "account/login/completed" or
            "externalAgentConfig/import/completed" => rawMethod,
            _ => "unknown"
        };
        // Defaults to `absent` when params, `item` or its string `type` is missing; a listed kind
        // is echoed and any other becomes `unknown`.
        var itemKind = "absent";
        if (frame.TryGetProperty("params", out var parameters) &&
            parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("item", out var item) &&
            item.ValueKind == JsonValueKind.Object &&
            item.TryGetProperty("type", out var kind) &&
            kind.ValueKind == JsonValueKind.String)
        {
            itemKind = kind.GetString() is
                // An unlisted item kind remains countable without leaking its text.
                "userMessage" or "agentMessage" or "plan" or "reasoning" or
                "commandExecution" or "fileChange" or "mcpToolCall" or
                "dynamicToolCall" or "collabAgentToolCall" or "webSearch" or
                "imageView" or "imageGeneration" or "enteredReviewMode" or
                "exitedReviewMode" or "contextCompaction" or
                "subAgentActivity" or
                "hookPrompt" or "functionCallOutput" or
                "sleep"
                ? kind.GetString()!
                : "unknown";
        }
        // A lower-case hex SHA-256 of the UTF-8 method lets an unknown method be matched across
        // reports without storing its text.
        var methodDigest = rawMethod is null
            ? "absent"
            : Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(rawMethod)));
        // Only the four known status words are echoed. Another string or a missing status on a
        // remote-control event gives `unknown`, and other methods give `notApplicable`.
        var remoteStatus = rawMethod == "remoteControl/status/changed" &&
            frame.TryGetProperty("params", out var statusParameters) &&
            statusParameters.ValueKind == JsonValueKind.Object &&
            statusParameters.TryGetProperty("status", out var observedStatus) &&
            observedStatus.ValueKind == JsonValueKind.String &&
            observedStatus.GetString() is "disabled" or "connecting" or
                "connected" or "errored"
            ? observedStatus.GetString()!
            : rawMethod == "remoteControl/status/changed" ? "unknown" : "notApplicable";
        var remoteShape = rawMethod == "remoteControl/status/changed"
            ? RemoteShapeDiagnostic(frame)
            : "notApplicable";
        return new UnauthorizedAccessException(
            "The account-only exchange rejected a native event " +
            $"(method={family}; methodSha256={methodDigest}; " +
            $"itemKind={itemKind}; remoteStatus={remoteStatus}; " +
            $"remoteShape={remoteShape}).");
    }

    /// <summary>
    /// Count only exact envelope/parameter grammar observations. Field values
    /// and unknown field names remain outside the exception.
    /// </summary>
    private static string RemoteShapeDiagnostic(JsonElement frame)
    {
        // Reports the first failing shape rule, whether an `id` is present, and the kind and
        // length of each known parameter, but no field values.
        var issue = DisabledRemoteControlIssue(frame);
        var hasId = frame.TryGetProperty("id", out _);
        // When params is absent or not an object, `default` is used, whose `ValueKind` is
        // `Undefined`, so every bounded-string probe reports `absent` with length -1.
        var parameters = frame.TryGetProperty("params", out var parsed) &&
            parsed.ValueKind == JsonValueKind.Object
            ? parsed
            : default;
        (string Kind, int Length) boundedString(string name)
        {
            if (parameters.ValueKind != JsonValueKind.Object ||
                !parameters.TryGetProperty(name, out var value))
                return ("absent", -1);
            return value.ValueKind switch
            {
                JsonValueKind.String => ("string", value.GetString()!.Length),
                JsonValueKind.Null => ("null", -1),
                _ => ("other", -1)
            };
        }
        var installation = boundedString("installationId");
        var server = boundedString("serverName");
        var environment = boundedString("environmentId");
        // Unknown envelope and parameter names are prefixed by location, sorted ordinally,
        // newline-joined and hashed. For example, extra `x` in the envelope and `y` in params hash
        // the text "envelope:x\nparams:y" in that order regardless of arrival order.
        var unknown = frame.EnumerateObject()
            .Where(property => property.Name is not (
                "method" or "params" or "jsonrpc" or "id"))
            .Select(property => $"envelope:{property.Name}")
            .ToList();
        if (parameters.ValueKind == JsonValueKind.Object)
            unknown.AddRange(parameters.EnumerateObject()
                .Where(property => property.Name is not (
                    "status" or "installationId" or "serverName" or "environmentId"))
                .Select(property => $"params:{property.Name}"));
        var unknownDigest = unknown.Count == 0
            ? "absent"
            : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(string.Join("\n", unknown.Order(StringComparer.Ordinal)))));
        return $"{issue}; hasId={hasId}; installationKind={installation.Kind}; " +
            $"installationLength={installation.Length}; serverKind={server.Kind}; " +
            $"serverLength={server.Length}; environmentKind={environment.Kind}; " +
            $"unknownFieldsSha256={unknownDigest}";
    }

    /// <summary>
    /// Checks and empties the queue; the first disallowed notification throws and leaves the rest
    /// unexamined.
    /// </summary>
    private void DrainMetadataOnly()
    {
        while (_notifications.TryDequeue(out var notification))
            RequireMetadataOnly(notification);
    }

    /// <summary>
    /// Turns a clean end of stream into a failure for callers that still expect a frame.
    /// </summary>
    private async Task<JsonElement> ReadAsync(CancellationToken cancellationToken) =>
        await TryReadAsync(cancellationToken).ConfigureAwait(false) is { } message
            ? message
            : throw new EndOfStreamException("The image CLI ended before its exact protocol proof.");

    /// <summary>Drain a completed native session, rejecting any further RPC response.</summary>
    internal async Task DrainToEndAsync(CancellationToken cancellationToken)
    {
        // Requires a prior entry point so trailing output is judged against a known state. Queued
        // frames are handled before the stream to keep arrival order, and reading stops at a clean
        // end of stream.
        if (!_used)
            throw new InvalidOperationException("No image protocol exchange was admitted.");
        while (_notifications.TryDequeue(out var notification))
            Observe(notification);
        while (await TryReadAsync(cancellationToken).ConfigureAwait(false) is { } message)
            Observe(message);
    }

    private async Task<JsonElement?> TryReadAsync(CancellationToken cancellationToken)
    {
        // Accumulates one line across buffer refills. The newline itself is not appended, and the
        // method returns null only when the stream ends between frames.
        var line = new StringBuilder();
        do
        {
            if (_offset == _available)
            {
                // A refill happens only when the window is empty. A zero-character read means end
                // of stream, which is an error if part of a line has already been gathered.
                _available = await input.ReadAsync(_buffer, cancellationToken)
                    .ConfigureAwait(false);
                _offset = 0;
                if (_available == 0)
                {
                    if (line.Length != 0)
                        throw new EndOfStreamException(
                            "The image CLI ended inside a protocol frame.");
                    return null;
                }
                _characters += _available;
                if (_characters > MaximumSessionCharacters)
                    throw new InvalidDataException(
                        "The image CLI exceeded its protocol character budget.");
            }
            // Looks for the newline only inside the unread window. When none is found, the whole
            // rest of the window is appended and the loop refills.
            var delimiter = Array.IndexOf(_buffer, '\n', _offset, _available - _offset);
            var end = delimiter < 0 ? _available : delimiter;
            if (line.Length + (end - _offset) > MaximumFrameCharacters)
                throw new InvalidDataException(
                    "The image CLI exceeded its protocol frame bound.");
            line.Append(_buffer, _offset, end - _offset);
            // After a newline the window starts just past it, which also makes the loop condition
            // below see `_buffer[_offset - 1] == '\n'` and stop.
            _offset = delimiter < 0 ? _available : delimiter + 1;
        } while (_offset <= _available &&
            (_offset - 1 >= _available || _buffer[_offset - 1] != '\n'));
        // Counts every parsed frame over the session; the 8193rd fails.
        if (++_frames > 8192)
            throw new InvalidDataException("The image CLI exceeded its protocol event bound.");
        // Parsing allows nesting up to 64 levels. The root is cloned because the document is
        // disposed when the method returns.
        using var document = JsonDocument.Parse(
            line.ToString(),
            new JsonDocumentOptions { MaxDepth = 64 });
        return document.RootElement.Clone();
    }

    private void Observe(JsonElement frame)
    {
        // After an exchange is complete, any frame with an `id` is refused. Before a turn starts,
        // frames must be allowlisted metadata; after it starts, they are recorded by the
        // observation.
        if (frame.TryGetProperty("id", out _))
            throw new InvalidDataException(
                "Unexpected RPC response after the admitted exchange.");
        if (_observation is null)
            RequireMetadataOnly(frame);
        else
            _observation.Observe(frame);
    }
}
