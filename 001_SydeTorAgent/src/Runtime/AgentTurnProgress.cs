using System.Collections.Frozen;

namespace SydeTor.Agent.Runtime;

public sealed record AgentTurnOutputGuardResult(
    string FinalText,
    bool Replaced,
    string? Reason = null)
{
    /// <summary>
    /// An unchanged result always has a null Reason.
    /// </summary>
    public static AgentTurnOutputGuardResult Unchanged(string finalText) =>
        new(finalText, false, null);

    /// <summary>
    /// Replaced is always true here; the reason is stored exactly as given.
    /// </summary>
    public static AgentTurnOutputGuardResult Replace(string finalText, string reason) =>
        new(finalText, true, reason);
}

public interface IAgentTurnProgressObserver
{
    Task OnTurnStartedAsync(AgentTurnProgressContext context, CancellationToken ct = default);

    Task OnTurnEventAsync(
        AgentTurnProgressContext context,
        TurnEvent turnEvent,
        CancellationToken ct = default);

    /// <summary>
    /// True when observing each event is part of the turn's durability
    /// contract. The agent turn fails closed if such an observer throws.
    /// </summary>
    bool RequiresDurableCheckpoints => false;

    /// <summary>
    /// Optional cleanup for an observer that completes no terminal events
    /// before abandoning its active stream. Normal completed/failed/cancelled
    /// finalization disposes the observer silently.
    /// </summary>
    Task OnTurnAbandonedAsync(
        AgentTurnProgressContext context,
        CancellationToken ct = default) => Task.CompletedTask;
}

/// <summary>
/// A null CommunicationScope is distinct from AgentCommunicationScope.None.
/// </summary>
public sealed record AgentTurnProgressContext(
    string ConversationId,
    Guid TurnRowId,
    Guid ProfileId,
    string? ProfileName,
    string UserMessage,
    string Provider,
    string Model,
    bool UserRequestAuthorized,
    bool UnattendedAgentTurn,
    IReadOnlyDictionary<string, string>? Metadata,
    AgentCommunicationScope? CommunicationScope = null,
    string? ActingAgentId = null);

/// <summary>
/// Declares which benefactor accounts a conversational turn may reason about
/// through catalog, live collaboration, and explicitly scoped external reads.
/// The turn itself is conversation-scoped; this value prevents the later
/// tool-authorization recomputation from replacing those communication ids
/// with execution-only profile scope.
/// </summary>
public sealed class AgentCommunicationScope
{
    /// <summary>
    /// This one frozen empty set is shared by None and every profile-wide scope.
    /// </summary>
    private static readonly IReadOnlySet<Guid> EmptyAccounts =
        Array.Empty<Guid>().ToFrozenSet();

    private AgentCommunicationScope(
        AgentCommunicationScopeKind kind,
        IReadOnlySet<Guid> accountIds,
        string authority,
        bool explicitlyWidened,
        bool userInitiated)
    {
        Kind = kind;
        AccountIds = accountIds;
        Authority = NormalizeAuthority(authority);
        ExplicitlyWidened = explicitlyWidened;
        UserInitiated = userInitiated;
    }

    /// <summary>
    /// This is the fail-closed result. It has no accounts, is neither widened nor user-initiated,
    /// and its authority is "none".
    /// </summary>
    public static AgentCommunicationScope None { get; } = new(
        AgentCommunicationScopeKind.None,
        EmptyAccounts,
        "none",
        false,
        false);

    public AgentCommunicationScopeKind Kind { get; }
    public IReadOnlySet<Guid> AccountIds { get; }
    public string Authority { get; }
    public bool ExplicitlyWidened { get; }
    public bool UserInitiated { get; }

    /// <summary>
    /// Narrowly preserves a caller-owned account set, removing invalid ids but
    /// never widening it. Fail-closed if nothing valid remains.
    /// </summary>
    public static AgentCommunicationScope ForAccounts(
        IEnumerable<Guid> accountIds,
        string authority)
    {
        // A null sequence throws before the authority is checked, so a call with both arguments
        // bad reports accountIds.
        ArgumentNullException.ThrowIfNull(accountIds);
        if (string.IsNullOrWhiteSpace(authority))
            throw new ArgumentException(
                "Communication-scope authority is required.",
                nameof(authority));

        // Guid.Empty ids are dropped and duplicates collapse in the frozen set. If no id survives,
        // the shared None scope is returned instead of an empty SelectedAccounts scope.
        var valid = accountIds.Where(id => id != Guid.Empty).ToFrozenSet();
        return valid.Count == 0
            ? None
            : new(
                AgentCommunicationScopeKind.SelectedAccounts,
                valid,
                authority.Trim(),
                false,
                false);
    }

    /// <summary>
    /// Passing Guid.Empty here yields None, not a single-account scope.
    /// </summary>
    public static AgentCommunicationScope ForAccount(
        Guid accountId,
        string authority) => ForAccounts([accountId], authority);

    /// <summary>
    /// Trusted profile-level callers may reason about the profile's linked
    /// account graph. This is still not global account discovery.
    /// </summary>
    public static AgentCommunicationScope TrustedProfileWide(
        string authority,
        bool explicitlyWidened = false,
        bool userInitiated = false)
    {
        if (string.IsNullOrWhiteSpace(authority))
            throw new ArgumentException(
                "Profile-wide communication authority is required.",
                nameof(authority));
        // The profile-wide kind always carries the empty account set, so callers must branch on
        // Kind rather than read AccountIds. ToAllowedSourceAccountIds returns null for this kind
        // instead of that empty set.
        return new(
            AgentCommunicationScopeKind.TrustedProfileWide,
            EmptyAccounts,
            authority.Trim(),
            explicitlyWidened,
            userInitiated);
    }

    /// <summary>
    /// A direct authenticated user/client request to reason about the profile
    /// itself (not an inherited or ambient permission).
    /// </summary>
    public static AgentCommunicationScope UserRequested(string authority) =>
        TrustedProfileWide(authority, explicitlyWidened: true, userInitiated: true);

    /// <summary>
    /// User-initiated profile-wide visibility may inherit a bounded capability
    /// through the normal linked-account closure without requiring the user to
    /// duplicate account ids in the request body. This is not a hidden-thread or
    /// message-delegate bypass.
    /// </summary>
    public static AgentCommunicationScope UserApprovedAccounts(
        IEnumerable<Guid> accountIds,
        string authority)
    {
        ArgumentNullException.ThrowIfNull(accountIds);
        if (string.IsNullOrWhiteSpace(authority))
            throw new ArgumentException(
                "Communication-scope authority is required.",
                nameof(authority));

        // This filters ids the same way as ForAccounts. When nothing valid remains it returns
        // None, whose UserInitiated is false, so the user-initiated flag is not kept for an empty
        // request.
        var valid = accountIds.Where(id => id != Guid.Empty).ToFrozenSet();
        return valid.Count == 0
            ? None
            : new(
                AgentCommunicationScopeKind.SelectedAccounts,
                valid,
                authority.Trim(),
                false,
                true);
    }

    private static string NormalizeAuthority(string authority)
    {
        var trimmed = authority.Trim();
        // The authority is trimmed and capped at 80 characters, and anything other than a letter,
        // digit, '-', '_', '.' or ':' becomes '-'. For example, " ops team/x " becomes
        // "ops-team-x".
        if (trimmed.Length > 80)
            trimmed = trimmed[..80];
        return new string(trimmed
            .Select(ch =>
                char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.' or ':'
                    ? ch
                    : '-')
            .ToArray());
    }

    /// <summary>
    /// The first external-source walk uses the existing bounded linked-account
    /// closure for trusted profile-wide scope. Visibility + hidden policy still
    /// determine which referenced sources are readable before one is read.
    /// </summary>
    public IReadOnlySet<Guid>? ToAllowedSourceAccountIds() =>
        Kind == AgentCommunicationScopeKind.TrustedProfileWide ? null : AccountIds;
}
