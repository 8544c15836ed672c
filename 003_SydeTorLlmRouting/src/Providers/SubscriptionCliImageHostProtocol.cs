namespace SydeTor.LlmRouting.Providers;

using System.Text.Json;
using SydeTor.LlmRouting.Services;

internal sealed class SubscriptionCliImageHostProtocol
{
    private readonly Func<CodexImageJobExchange, CancellationToken, Task> _exchange;
    private readonly Func<CancellationToken, Task> _requireCurrentAuthority;
    private int _launchState;
    private CodexImageAccountIdentity? _pendingAccount;
    private IReadOnlyList<CodexImageJobOutput>? _pendingOutputs;
    private bool _protocolFinished;
    private string? _pendingPlanType;

    internal SubscriptionCliProcessOperation Operation { get; }
    internal string? DeclaredModel { get; private init; }
    internal string? DeclaredWorkingDirectory { get; private init; }
    internal bool JoinAccepted { get; private set; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal CodexImageAccountIdentity? Account { get; private set; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? AccountPlanType { get; private set; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal IReadOnlyList<CodexImageJobOutput>? Outputs { get; private set; }

    private SubscriptionCliImageHostProtocol(
        SubscriptionCliProcessOperation operation,
        Func<CodexImageJobExchange, CancellationToken, Task> exchange,
        Func<CancellationToken, Task> requireCurrentAuthority)
    {
        Operation = operation;
        _exchange = exchange;
        _requireCurrentAuthority = requireCurrentAuthority;
    }

    internal static SubscriptionCliImageHostProtocol Inspect(
        Func<CancellationToken, Task> requireCurrentAuthority)
    {
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        SubscriptionCliImageHostProtocol? protocol = null;
        protocol = new SubscriptionCliImageHostProtocol(
            SubscriptionCliProcessOperation.AccountMetadata,
            async (exchange, ct) =>
            {
                protocol!._pendingAccount = await exchange.InspectAccountAsync(ct)
                    .ConfigureAwait(false);
                protocol!._pendingPlanType = exchange.ObservedPlanType;
            },
            requireCurrentAuthority);
        return protocol;
    }

    internal static SubscriptionCliImageHostProtocol Generate(
        CodexImageAccountIdentity account,
        string ownedDirectory,
        string model,
        string prompt,
        Func<CancellationToken, Task> requireCurrentAuthority,
        Func<string, CancellationToken, Task> prepareOutput,
        Func<string, string, CancellationToken, Task>? recordTurnDispatchIntent = null,
        string? requiredPlanType = null,
        bool requireEmptyMcpConfiguration = false)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        ArgumentNullException.ThrowIfNull(prepareOutput);
        SubscriptionCliImageHostProtocol? protocol = null;
        protocol = new SubscriptionCliImageHostProtocol(
            SubscriptionCliProcessOperation.ImageJob,
            async (exchange, ct) =>
            {
                protocol!._pendingOutputs = await exchange.GenerateAsync(
                        account,
                        ownedDirectory,
                        model,
                        prompt,
                        requireCurrentAuthority,
                        prepareOutput,
                        ct,
                        recordTurnDispatchIntent,
                        requiredPlanType,
                        requireEmptyMcpConfiguration)
                    .ConfigureAwait(false);
            },
            requireCurrentAuthority)
        {
            DeclaredModel = model,
            DeclaredWorkingDirectory = Path.GetFullPath(ownedDirectory)
        };
        return protocol;
    }

    internal static SubscriptionCliImageHostProtocol Enroll(
        string expectedScopeHash,
        string ownedDirectory,
        Func<CodexImageBrowserAuthorization, CancellationToken, Task> browserHandoff,
        Func<CancellationToken, Task> requireCurrentAuthority)
    {
        ArgumentNullException.ThrowIfNull(browserHandoff);
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        SubscriptionCliImageHostProtocol? protocol = null;
        protocol = new SubscriptionCliImageHostProtocol(
            SubscriptionCliProcessOperation.AccountEnrollment,
            async (exchange, ct) =>
            {
                protocol!._pendingAccount = await exchange.EnrollAsync(
                        expectedScopeHash,
                        browserHandoff,
                        requireCurrentAuthority,
                        ct)
                    .ConfigureAwait(false);
                protocol!._pendingPlanType = exchange.ObservedPlanType;
            },
            requireCurrentAuthority)
        {
            DeclaredWorkingDirectory = Path.GetFullPath(ownedDirectory)
        };
        return protocol;
    }

    internal async Task<SubscriptionCliBoundedTextCapture> RunAsync(
        StreamReader output,
        StreamWriter input,
        CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _launchState, 2, 1) != 1)
            throw new UnauthorizedAccessException(
                "This image/account exchange has no unused process admission.");

        var exchange = new CodexImageJobExchange(output, input);
        try
        {
            await _requireCurrentAuthority(ct).ConfigureAwait(false);
            await _exchange(exchange, ct).ConfigureAwait(false);
            // Every stdout value has already been consumed.  Closing the only
            // JSONL writer lets the native CLI's outer command own its
            // end-of-input shutdown either immediately or after writing its
            // cancellation/subscription frame.  Because the child stdout pipe is
            // transferred to SubscriptionCliProcessAdmission, the caller still
            // drains stdout to EOF before waiting/disposing; no blind writer
            // timeout can conceal or terminate that remaining native frame.
            input.Close();
            await exchange.DrainToEndAsync(ct).ConfigureAwait(false);
            await _requireCurrentAuthority(ct).ConfigureAwait(false);
            _protocolFinished = true;
            return new SubscriptionCliBoundedTextCapture(
                "The owned CLI protocol completed; no binary or authentication frames were retained.",
                Truncated: false);
        }
        catch
        {
            Invalidate();
            throw;
        }
        finally
        {
            input.Close();
        }
    }

    internal async Task AcceptJoinedProcessAsync(
        int exitCode,
        bool truncated,
        CancellationToken ct)
    {
        try
        {
            if (!_protocolFinished || exitCode != 0 || truncated)
            {
                Invalidate();
                return;
            }
            await _requireCurrentAuthority(ct).ConfigureAwait(false);
            Account = _pendingAccount;
            AccountPlanType = _pendingPlanType;
            Outputs = _pendingOutputs;
            JoinAccepted = true;
            _pendingAccount = null;
            _pendingPlanType = null;
            _pendingOutputs = null;
        }
        catch
        {
            Invalidate();
            throw;
        }
    }

    internal void Invalidate()
    {
        Account = null;
        AccountPlanType = null;
        Outputs = null;
        _pendingAccount = null;
        _pendingPlanType = null;
        _pendingOutputs = null;
        JoinAccepted = false;
        _protocolFinished = false;
    }

    internal void ClaimProcessLaunch()
    {
        if (Interlocked.CompareExchange(ref _launchState, 1, 0) != 0)
            throw new UnauthorizedAccessException(
                "This image/account process admission was already consumed; inspect its original result.");
    }

    internal static void RequireRequest(SubscriptionCliProcessRequest request)
    {
        var imageProcess = request.Operation is
                SubscriptionCliProcessOperation.AccountMetadata or
                SubscriptionCliProcessOperation.ImageJob or
                SubscriptionCliProcessOperation.AccountEnrollment;
        if (request.ImageHostProtocol is null)
        {
            // The closed operation enum already rejects every reserved value.
            // A host program must not acquire an ungoverned lifetime merely by
            // naming the protected Codex executable.
            if (imageProcess)
                throw new UnauthorizedAccessException(
                    "The image/account process requires its owning host protocol.");
            return;
        }

        if (!imageProcess ||
            request.ImageHostProtocol.Operation != request.Operation ||
            request.ProviderName != "CodexCli" ||
            request.ValidateFinalLaunch is null ||
            request.ChildEnvironmentSnapshot is null ||
            request.StandardInput is not null ||
            request.CatalogProtocol is not null ||
            request.OutputPath is not null ||
            // Primary turns may run in caller-owned worktrees.  Neither the
            // image/account program, its authority directory, nor its launch
            // selector is silently substituted from the primary turn to that
            // unrelated turn-time directory.  The protocol object proves that
            // one expected execution identity, then the request is bound to it.
            (request.Operation == SubscriptionCliProcessOperation.ImageJob &&
                (string.IsNullOrWhiteSpace(request.ImageHostProtocol.DeclaredModel) ||
                 request.RequestedModel != request.ImageHostProtocol.DeclaredModel ||
                 !Path.GetFullPath(request.WorkingDirectory).Equals(
                    request.ImageHostProtocol.DeclaredWorkingDirectory,
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))))
        {
            throw new UnauthorizedAccessException(
                "The closed image/account protocol has no exact host-owned process admission.");
        }

        // Browser sign-in is authored by the native binary, may open the
        // user's default browser, and has no Swarm model selector.  We assert
        // and bind this invariant without treating it as an image child: the
        // process receives no stdin protocol, has no caller catalog protocol,
        // and is never routed through an image-generation turn.
        if (request.Operation == SubscriptionCliProcessOperation.AccountEnrollment &&
            (request.RequestedModel is not null ||
             request.ImageHostProtocol.DeclaredWorkingDirectory is null ||
             !Path.GetFullPath(request.WorkingDirectory).Equals(
                request.ImageHostProtocol.DeclaredWorkingDirectory,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal)))
        {
            throw new UnauthorizedAccessException(
                "The browser sign-in has no exact owned directory or is trying to select a model.");
        }
    }

    internal static string SafeStandardError(
        SubscriptionCliProcessRequest request,
        string stderr)
    {
        // Codex image responses include inline base64 result bytes on stderr.
        // Exact byte classification and atomic disk writing occur while the
        // process is joined; diagnostics retained for errors are intentionally
        // never recovered from that stdout/stderr transcript.
        if (request.ImageHostProtocol is not null)
            return stderr.Length == 0
                ? ""
                : "Native CLI diagnostics were suppressed.";
        return stderr;
    }
}
