/*
 * Decides whether an external send may go ahead under a standing scope the owner already granted.
 * AuthorizeAsync reads the grant's scopes from the store, keeps the active ones for the send's
 * account, and returns an allowed decision from the first covering scope with daily budget left, a
 * refusal with a reason for the owner, or null so the general gate applies. RecordUseAsync stores
 * the use only for an allowed decision, and CountUsesAsync later counts it against the budget.
 * FindAppliedAsync looks up an earlier use by operation id so its result can be replayed.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// Why a send was allowed (or was not), with enough identity to log and to count against
/// the scope's daily budget.
/// </summary>
public sealed record ConnectedAgentStandingDecision(
    bool Allowed,
    string Authority,
    string Reason,
    Guid? ScopeId = null,
    Guid? AccountId = null);

/// <summary>
/// Decides whether a gated send is allowed without asking, because the owner already granted
/// standing permission that still covers the recipients and the day.
/// </summary>
public sealed class ConnectedAgentSendScopeAuthorizer : IConnectedAgentStandingAuthorizer
{
    /// <summary>
    /// This literal also appears in AppControlApproval.IsConnectedAgentAuthority, so the two must
    /// change together.
    /// </summary>
    public const string AuthorityPrefix = "connected-agent-scope:";

    private IConnectedAgentSendScopeStore _store;
    private readonly TimeProvider _time;

    public ConnectedAgentSendScopeAuthorizer(IConnectedAgentSendScopeStore store, TimeProvider? time = null)
    {
        _store = store;
        _time = time ?? TimeProvider.System;
    }

    public static string Authority(Guid scopeId) => AuthorityPrefix + scopeId.ToString("D");

    /// <summary>
    /// The standing decision for a send, or null when the general gate applies.
    /// </summary>
    public async Task<ConnectedAgentStandingDecision?> AuthorizeAsync(
        ToolDescriptor tool, JsonObject input, Guid grantId, CancellationToken ct = default)
    {
        if (tool.SideEffect != ToolSideEffect.ExternalSend) return null;
        var envelope = AppControlSendEnvelope.TryRead(input);
        if (envelope is null) return null;

        var now = _time.GetUtcNow();
        // Only active scopes for this grant and the envelope's account count; with none, the
        // decision falls back to the general gate.
        var scopes = (await _store.ListAsync(grantId, ct).ConfigureAwait(false)).Where(s => s.GrantId == grantId && s.IsActive(now) && s.AccountId == envelope.AccountId).ToList();
        if (scopes.Count == 0) return null;

        // A scope covers a send only if it alone covers every recipient; scopes are not combined.
        var covering = scopes.Where(s => s.Mode == ConnectedAgentSendMode.Send && s.Covers(envelope.AccountId, envelope.Recipients)).ToList();
        if (covering.Count == 0)
        {
            // A recipient counts as uncovered when no scope of any mode covers it on its own; an
            // empty list gives the drafts-only message below.
            var uncovered = envelope.Recipients.Where(r => !scopes.Any(s => s.Covers(envelope.AccountId, [r]))).ToList();
            // With 7 uncovered recipients, this names the first 5 and appends " and 2 more".
            var names = string.Join(", ", uncovered.Take(5)) + (uncovered.Count > 5 ? $" and {uncovered.Count - 5} more" : "");

            return new(false, "", uncovered.Count > 0
                ? $"You allowed sends from this account, but {names} {(uncovered.Count == 1 ? "is" : "are")} not covered, so this one asks."
                : $"Your permission for these recipients covers drafts only, not sending, so this one asks.");
        }

        // The daily budget is counted from the start of the current UTC day.
        var startOfDay = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        // Scopes that expire soonest spend their budget first; a scope at or over its limit is
        // skipped.
        foreach (var scope in covering.OrderBy(s => s.ExpiresUtc))
        {
            var used = await _store.CountUsesAsync(scope.Id, startOfDay, ct).ConfigureAwait(false);
            if (used >= scope.DailyLimit) continue;
            // used + 1 reports this send as the next use, but it is counted only once
            // RecordUseAsync stores it.
            return new ConnectedAgentStandingDecision(
                true, Authority(scope.Id),
                $"Within the standing scope the owner granted on {scope.CreatedUtc:yyyy-MM-dd} ({used + 1} of {scope.DailyLimit} today).",
                scope.Id, scope.AccountId);
        }

        return new(false, "", $"Today's limit of {covering.Max(s => s.DailyLimit)} sends under your permission is used up, so this one asks.");
    }

    /// <inheritdoc />
    public Task RecordUseAsync(ConnectedAgentStandingDecision decision, Guid operationId, CancellationToken ct = default)
        => decision is { Allowed: true, ScopeId: { } scopeId } ? _store.RecordUseAsync(scopeId, operationId, _time.GetUtcNow(), ct) : Task.CompletedTask;

    public async Task<ConnectedAgentStandingDecision?> FindAppliedAsync(Guid operationId, CancellationToken ct = default)
    {
        // Returns null when the operation was never recorded; AccountId stays null if the scope is
        // no longer listed.
        if (await _store.FindUseScopeAsync(operationId, ct).ConfigureAwait(false) is not { } scopeId) return null;
        var scope = (await _store.ListAsync(null, ct).ConfigureAwait(false)).FirstOrDefault(s => s.Id == scopeId);

        return new ConnectedAgentStandingDecision(
            true, Authority(scopeId),
            "This operation already ran under a standing scope; its stored result is replayed.",
            scopeId, scope?.AccountId);
    }
}
