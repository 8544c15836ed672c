using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Services;

/// <summary>
/// Default implementation of <see cref="ISkillPermissionConsentService"/>.
/// Permissions are checked against persisted grants first, then against grants
/// scoped to the current conversation/session. When neither contains the
/// requested permissions, the service raises
/// <see cref="ConsentRequested"/> and waits for an external handler to call
/// <see cref="Respond"/>.
/// </summary>
public class SkillPermissionConsentService : ISkillPermissionConsentService
{
    private readonly IPermissionGrantStore _grantStore;
    private readonly ILogger<SkillPermissionConsentService> _logger;
    private readonly IPermissionConsentPolicy[] _policies;
    /// <summary>
    /// Keyed by RequestId so Respond can find the waiting task. A request id reused while still
    /// pending replaces the earlier entry, so only the latest waiter can be completed by Respond.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<PermissionConsentResult>> _pending = new();

    /// <summary>
    /// Permissions granted for a single conversation/session. In-memory only.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _sessionGrants =
        new(StringComparer.Ordinal);

    /// <param name="grantStore">The store holding permanently-granted permissions.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="policies">Optional set of programmatic consent policies evaluated before prompting.</param>
    public SkillPermissionConsentService(
        IPermissionGrantStore grantStore,
        ILogger<SkillPermissionConsentService> logger,
        IEnumerable<IPermissionConsentPolicy>? policies = null)
    {
        _grantStore = grantStore;
        _logger = logger;
        // A null policy list becomes an empty array, so the evaluation loop needs no null check.
        _policies = policies?.ToArray() ?? [];
    }

    /// <inheritdoc/>
    public event EventHandler<PermissionConsentRequest>? ConsentRequested;

    /// <inheritdoc/>
    public async Task<PermissionConsentResult> RequestConsentAsync(
        PermissionConsentRequest request,
        CancellationToken ct = default)
    {
        // Let any registered policy decide before we ever prompt.
        foreach (var policy in _policies)
        {
            // Policies run in registration order and the first non-null decision wins. That
            // decision is returned as is, without filtering by grants and without storing
            // anything.
            var decision = await policy.EvaluateAsync(request, ct);
            if (decision != null)
                return decision;
        }

        // Check persistent and session grants; discard the missing list
        // entries that are already granted.
        var effectiveMissing = await FilterAlreadyGrantedAsync(
            request.SessionId,
            request.MissingPermissions, ct);

        // This also covers a request whose missing list was empty to begin with, which is approved
        // without a prompt.
        if (effectiveMissing.Count == 0)
        {
            _logger.LogDebug("All permissions for {SkillId}.{Function} already granted (session or persistent)",
                request.SkillId, request.FunctionName);
            // Scope Once with AlreadyGranted tells the caller that nothing new was stored.
            return new PermissionConsentResult
            {
                Approved = true,
                Scope = PermissionGrantScope.Once,
                AlreadyGranted = true,
            };
        }

        // Update the request so hosts only see the truly new permissions.
        request = request with { MissingPermissions = effectiveMissing };

        // Continuations run asynchronously, so Respond's TrySetResult does not run the
        // grant-storing code below on the responder's thread.
        var tcs = new TaskCompletionSource<PermissionConsentResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the event is raised, so a handler that responds synchronously still
        // finds the entry.
        _pending[request.RequestId] = tcs;

        try
        {
            _logger.LogInformation(
                "Requesting user consent for {SkillId}.{Function} — missing: {Permissions}",
                request.SkillId,
                request.FunctionName,
                string.Join(", ", request.MissingPermissions.Select(p => p.Name)));

            // With no subscriber, nothing completes the task, and only cancellation of ct ends the
            // wait.
            ConsentRequested?.Invoke(this, request);

            // On cancellation this throws, so no grants are stored, and the finally block still
            // removes the pending entry.
            var result = await tcs.Task.WaitAsync(ct);

            if (result.Approved && result.Scope == PermissionGrantScope.Conversation &&
                SessionKey(request.SessionId) == null)
            {
                // Without a session id the grant could leak across conversations,
                // so fall back to a single-shot approval.
                _logger.LogWarning(
                    "Conversation-scoped consent for {SkillId}.{Function} had no session id; " +
                    "applying it to this request only",
                    request.SkillId, request.FunctionName);
                result = new PermissionConsentResult
                {
                    Approved = true,
                    Scope = PermissionGrantScope.Once,
                };
            }

            // Persist only the approved permissions, and never auto-expand beyond
            // what the host approved.
            if (result.Approved)
            {
                // This is the filtered list, so only ids the host was actually shown get granted.
                var permissionsToGrant = request.MissingPermissions
                    .Select(p => p.PermissionId)
                    .ToList();

                if (permissionsToGrant.Count > 0)
                {
                    await StoreGrantsAsync(request.SessionId, permissionsToGrant, result.Scope, ct);
                }
            }

            return result;
        }
        finally
        {
            // Once the entry is removed, a late Respond for this id only logs a warning.
            _pending.TryRemove(new KeyValuePair<string, TaskCompletionSource<PermissionConsentResult>>(request.RequestId, tcs));
        }
    }

    /// <inheritdoc/>
    public void Respond(string requestId, bool approved, PermissionGrantScope scope = PermissionGrantScope.Once)
    {
        if (_pending.TryGetValue(requestId, out var tcs))
        {
            _logger.LogInformation(
                "Permission consent {Result} (scope: {Scope}) for request {RequestId}",
                approved ? "approved" : "denied",
                scope,
                requestId);

            // TrySetResult ignores any later response for the same request, so the first response
            // wins.
            tcs.TrySetResult(new PermissionConsentResult { Approved = approved, Scope = scope });
        }
        else
        {
            _logger.LogWarning(
                "No pending consent request found for {RequestId} — may have timed out",
                requestId);
        }
    }

    /// <inheritdoc/>
    public void ClearSession(string sessionId)
    {
        var key = SessionKey(sessionId);
        if (key == null)
            return;

        // This removes every conversation grant for the session at once.
        if (_sessionGrants.TryRemove(key, out var grants))
        {
            _logger.LogInformation(
                "Cleared {Count} conversation-scoped grant(s) for session {SessionId}",
                grants.Count,
                sessionId);
        }
    }

    /// <inheritdoc/>
    public bool RevokeSessionGrant(string sessionId, string permissionId)
    {
        if (string.IsNullOrWhiteSpace(permissionId))
            return false;

        var key = SessionKey(sessionId);
        if (key == null)
            return false;

        if (!_sessionGrants.TryGetValue(key, out var set))
            return false;

        bool removed;
        // HashSet is not thread safe. The same set-instance lock guards ContainsLocked and
        // StoreGrantsAsync.
        lock (set)
        {
            removed = set.Remove(permissionId);
        }

        if (removed)
        {
            _logger.LogInformation(
                "Revoked conversation-scoped grant {Permission} for session {SessionId}",
                permissionId,
                sessionId);
        }

        return removed;
    }

    /// <summary>
    /// Returns the consent-grant key for a session, or <c>null</c> when the
    /// session id is absent or whitespace (in which case session grants must
    /// not be used).
    /// </summary>
    private static string? SessionKey(string? sessionId)
        => string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;

    /// <summary>
    /// Returns the subset of <paramref name="permissions"/> that has NOT been
    /// granted persistently or for the supplied session, compared by
    /// permission id.
    /// </summary>
    private async Task<IReadOnlyList<SkillPermission>> FilterAlreadyGrantedAsync(
        string? sessionId,
        IReadOnlyList<SkillPermission> permissions,
        CancellationToken ct)
    {
        var persistent = await GetPersistentGrantsAsync(ct);

        HashSet<string>? sessionSet = null;
        var key = SessionKey(sessionId);
        if (key != null)
        {
            // If the session has no grants, sessionSet stays null, and ContainsLocked treats null
            // as "not granted".
            _sessionGrants.TryGetValue(key, out sessionSet);
        }

        return permissions
            .Where(p =>
                !persistent.Contains(p.PermissionId)
                && !ContainsLocked(sessionSet, p.PermissionId))
            .ToList();
    }

    /// <summary>
    /// Thread-safe Contains for a session set. HashSet itself is not thread safe,
    /// so all mutations and reads are wrapped in a lock on the set instance.
    /// </summary>
    private static bool ContainsLocked(HashSet<string>? set, string permissionId)
    {
        if (set == null)
            return false;
        lock (set)
        {
            return set.Contains(permissionId);
        }
    }

    /// <summary>
    /// Persists consent grants according to the selected scope. Session grants
    /// are kept in memory only; persistent grants go to the grant store.
    /// </summary>
    private async Task StoreGrantsAsync(
        string? sessionId,
        List<string> permissionIds,
        PermissionGrantScope scope,
        CancellationToken ct)
    {
        switch (scope)
        {
            case PermissionGrantScope.Conversation:
                var key = SessionKey(sessionId);
                // A conversation scope without a usable session key stores nothing.
                // RequestConsentAsync has already downgraded such results to Once.
                if (key != null)
                {
                    // Permission ids inside a session set are compared case-insensitively, while
                    // session keys are compared ordinally.
                    var set = _sessionGrants.GetOrAdd(
                        key,
                        _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    lock (set)
                    {
                        foreach (var id in permissionIds)
                            set.Add(id);
                    }
                    _logger.LogInformation(
                        "Stored conversation-scoped grants for session {SessionId}: {Permissions}",
                        sessionId,
                        string.Join(", ", permissionIds));
                }
                break;
            case PermissionGrantScope.Always:
                // If the store throws, the exception reaches the caller of RequestConsentAsync
                // even though the host approved.
                await _grantStore.GrantAsync(permissionIds, ct);
                _logger.LogInformation(
                    "Stored persistent grants: {Permissions}",
                    string.Join(", ", permissionIds));
                break;
            // Other scopes never persist anything — the approved call is
            // allowed and the next call for the same missing permissions will
            // trigger a fresh consent prompt.
        }
    }

    private async Task<IReadOnlySet<string>> GetPersistentGrantsAsync(CancellationToken ct)
    {
        // Fetches the latest grant set from the store on every call.
        return await _grantStore.GetGrantedPermissionsAsync(ct);
    }
}
