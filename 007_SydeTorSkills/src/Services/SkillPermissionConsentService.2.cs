using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Services;

/// <summary>
/// Default implementation of <see cref="ISkillPermissionConsentService"/> that bridges
/// the skill execution engine with UI consent flows using <see cref="TaskCompletionSource"/>.
///
/// <para><b>Consent lifecycle:</b></para>
/// <list type="number">
///   <item><see cref="RequestConsentAsync"/> checks stored grants first — if all missing
///   permissions are already granted (persistent <em>or</em> current-session), returns
///   <c>Approved = true</c> immediately with no user prompt.</item>
///   <item>Otherwise fires <see cref="ConsentRequested"/> and blocks until the UI calls
///   <see cref="Respond"/>.</item>
///   <item>After approval, stores grants for <see cref="PermissionGrantScope.Conversation"/>
///   and <see cref="PermissionGrantScope.Always"/> so future invocations skip the dialog.</item>
/// </list>
///
/// <para><b>Thread safety:</b> Uses concurrent collections for request-response coordination
/// and lock-protected <see cref="HashSet{T}"/> for session grants.</para>
///
/// <para><b>Timeout:</b> Each request times out after 5 minutes.
/// Expired requests are denied automatically.</para>
/// </summary>
public class SkillPermissionConsentService : ISkillPermissionConsentService
{
    /// <summary>
    /// Applies per request and starts only after ConsentRequested has been raised. Caller
    /// cancellation ends the wait the same way, as a denial rather than an exception.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
    private readonly IPermissionGrantStore _grantStore;
    private readonly ILogger<SkillPermissionConsentService> _logger;
    /// <summary>
    /// Keyed by RequestId, so RequestId must be unique among requests still waiting; a second one
    /// with the same id replaces the first entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<PermissionConsentResult>> _pending = new();

    /// <summary>
    /// In-memory conversation-scoped grants.
    /// Keyed by sessionId, each containing a set of granted permission IDs.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _sessionGrants = new();

    public SkillPermissionConsentService(
        IPermissionGrantStore grantStore,
        ILogger<SkillPermissionConsentService> logger)
    {
        _grantStore = grantStore;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler<PermissionConsentRequest>? ConsentRequested;

    /// <inheritdoc />
    public async Task<PermissionConsentResult> RequestConsentAsync(
        PermissionConsentRequest request,
        CancellationToken ct = default)
    {
        // Fast path: check which missing permissions are already granted.
        // Permissions already granted (session or persistent) are filtered out
        // so the consent dialog only shows what's actually new.
        var ungranted = await FilterAlreadyGrantedAsync(request.SessionId, request.MissingPermissions, ct);
        // An empty MissingPermissions list also lands here and is approved without a prompt.
        if (ungranted.Count == 0)
        {
            _logger.LogDebug("All permissions for {SkillId}.{Function} already granted (session or persistent)",
                request.SkillId, request.FunctionName);
            // Scope is Once so that nothing is stored again for grants that already exist.
            return new PermissionConsentResult { Approved = true, Scope = PermissionGrantScope.Once };
        }

        // Build a trimmed request containing only ungranted permissions
        request = request with { MissingPermissions = ungranted };

        // Slow path: ask the UI for consent
        var tcs = new TaskCompletionSource<PermissionConsentResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the event is raised so that a handler calling Respond synchronously
        // finds the entry.
        _pending[request.RequestId] = tcs;

        try
        {
            _logger.LogInformation(
                "Requesting user consent for {SkillId}.{Function} — missing: {Permissions}",
                request.SkillId, request.FunctionName,
                string.Join(", ", request.MissingPermissions.Select(p => p.Name)));

            // With no subscriber, nobody answers, and the request is denied only when the timeout
            // fires. An exception from a handler propagates, and the finally block still removes
            // the entry.
            ConsentRequested?.Invoke(this, request);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DefaultTimeout);
            // TrySetResult means whichever comes first, Respond or timeout/cancellation, decides;
            // the later one is ignored.
            await using var registration = cts.Token.Register(() =>
            {
                _logger.LogWarning(
                    "Permission consent timed out for {SkillId}.{Function} (request {RequestId})",
                    request.SkillId, request.FunctionName, request.RequestId);
                tcs.TrySetResult(new PermissionConsentResult { Approved = false });
            });
            var result = await tcs.Task;

            // Store grants based on scope
            if (result.Approved)
            {
                // Elevated and higher permissions are never stored, even under Conversation or
                // Always scope, so they prompt every time.
                var permIdsToGrant = request.MissingPermissions
                    .Where(p => !AlwaysRequireFreshConsent(p))
                    .Select(p => p.PermissionId)
                    .ToList();

                if (permIdsToGrant.Count > 0)
                    await StoreGrantsAsync(request.SessionId, permIdsToGrant, result.Scope, ct);
            }

            return result;
        }
        finally
        {
            // After removal, a late Respond for this id only logs a warning.
            _pending.TryRemove(new KeyValuePair<string, TaskCompletionSource<PermissionConsentResult>>(request.RequestId, tcs));
        }
    }

    /// <inheritdoc />
    public void Respond(string requestId, bool approved, PermissionGrantScope scope = PermissionGrantScope.Once)
    {
        // An unknown or already completed id is logged, not thrown.
        if (_pending.TryGetValue(requestId, out var tcs))
        {
            _logger.LogInformation(
                "Permission consent {Result} (scope: {Scope}) for request {RequestId}",
                approved ? "approved" : "denied", scope, requestId);
            tcs.TrySetResult(new PermissionConsentResult { Approved = approved, Scope = scope });
        }
        else
        {
            _logger.LogWarning("No pending consent request found for {RequestId} — may have timed out", requestId);
        }
    }

    /// <summary>
    /// Filters out permissions that are already granted (persistent or session-scoped)
    /// for the given session, returning only the permissions that still need consent.
    /// Security-sensitive permissions (Elevated/System) always require fresh consent
    /// and are never filtered out.
    /// </summary>
    private async Task<IReadOnlyList<SkillPermission>> FilterAlreadyGrantedAsync(
        string? sessionId,
        IReadOnlyList<SkillPermission> permissions,
        CancellationToken ct)
    {
        // Load persistent grants
        var persistentGrants = await GetPersistentGrantsCachedAsync(ct);

        // Load current session grants
        HashSet<string>? sessionSet = null;
        // With no session id, only persistent grants can skip the prompt.
        if (sessionId != null && _sessionGrants.TryGetValue(sessionId, out var liveSet))
        {
            lock (liveSet)
                sessionSet = new HashSet<string>(liveSet);
        }

        return permissions
            .Where(p =>
            {
                // Security-sensitive permissions always require fresh consent
                if (AlwaysRequireFreshConsent(p))
                    return true;
                // Filter out if granted as persistent or session-scoped
                return !persistentGrants.Contains(p.PermissionId)
                    && !(sessionSet?.Contains(p.PermissionId) ?? false);
            })
            .ToList();
    }

    /// <summary>
    /// Whether a permission is security-sensitive and must never be auto-granted.
    /// Prevents past Elevated grants from silently allowing Elevated→Elevated escalation.
    /// </summary>
    private static bool AlwaysRequireFreshConsent(SkillPermission permission)
        => permission.Level >= PermissionLevel.Elevated;

    /// <summary>
    /// Stores consent grants based on the approved scope.
    /// <list type="bullet">
    ///   <item><see cref="PermissionGrantScope.Conversation"/> → stored in <see cref="_sessionGrants"/>.</item>
    ///   <item><see cref="PermissionGrantScope.Always"/> → persisted via <see cref="IPermissionGrantStore"/>.</item>
    ///   <item><see cref="PermissionGrantScope.Once"/> → no storage (single invocation only).</item>
    /// </list>
    /// </summary>
    private async Task StoreGrantsAsync(
        string? sessionId,
        List<string> permissionIds,
        PermissionGrantScope scope,
        CancellationToken ct)
    {
        // Once has no case, and neither does Conversation with a null session id, so both store
        // nothing.
        switch (scope)
        {
            case PermissionGrantScope.Conversation when sessionId != null:
                var sessionSet = _sessionGrants.GetOrAdd(sessionId, _ => []);
                // Locks on the set itself; GetOrAdd ensures every caller gets the same instance
                // for a session.
                lock (sessionSet)
                {
                    foreach (var id in permissionIds)
                        sessionSet.Add(id);
                }
                _logger.LogInformation(
                    "Stored conversation-scoped grants for session {SessionId}: {Permissions}",
                    sessionId, string.Join(", ", permissionIds));
                break;

            case PermissionGrantScope.Always:
                await _grantStore.GrantAsync(permissionIds, ct);
                _logger.LogInformation(
                    "Stored persistent grants: {Permissions}",
                    string.Join(", ", permissionIds));
                break;
        }
    }

    /// <summary>
    /// Loads the persistent grants from the grant store.
    /// </summary>
    private async Task<IReadOnlySet<string>> GetPersistentGrantsCachedAsync(CancellationToken ct)
        => await _grantStore.GetGrantedPermissionsAsync(ct);
}
