using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// Vocabulary shared by everything that must agree on app-control approval semantics.
/// Keeping the strings in one place keeps them from drifting apart.
/// </summary>
public static class AppControlApproval
{
    /// <summary>
    /// Authority and caller-request conventions for app-control capability grants. The request
    /// id is caller-supplied opaque text, so the prefix namespaces app-control grants away from
    /// others under the same authority.
    /// </summary>
    public const string OwnerKind = "app-control";

    public const string CallerRequestPrefix = "app-control:";

    /// <summary>The grant authority for an owner approval that predates any standing scope.</summary>
    public const string DefaultAuthority = "local-app-control";

    /// <summary>
    /// Prefix of the grant authorities an approved request mints, followed by the interaction id.
    /// </summary>
    public const string OwnerApprovalPrefix = "owner-approval:";

    public const string ApprovalPendingState = "ApprovalPending";

    public const string DeclinedState = "Declined";

    public const string RefusedState = "Refused";

    public static string CallerRequestId(Guid operationId) => CallerRequestPrefix + operationId.ToString("D");

    public static string OwnerApprovalAuthority(string interactionId) => OwnerApprovalPrefix + interactionId;

    /// <summary>
    /// Whether an authority belongs to connected-agent app control: the default authority, an
    /// owner approval, or a standing send scope.
    /// </summary>
    public static bool IsConnectedAgentAuthority(string? authority) => authority is not null
        && (string.Equals(authority, DefaultAuthority, StringComparison.Ordinal)
            || authority.StartsWith(OwnerApprovalPrefix, StringComparison.Ordinal)
            || authority.StartsWith("connected-agent-scope:", StringComparison.Ordinal));

    /// <summary>
    /// Owner consent for an app-control grant, read from an owner-decision interaction.
    /// Only a resolved, approved request counts as consented to.
    /// </summary>
    public static bool IsApproved(InteractionRequestSnapshot snapshot) =>
        snapshot.State == InteractionRequestState.Resolved
        && snapshot.Resolution?.Kind == InteractionResolutionKind.Approved;

    public static bool IsDeclined(InteractionRequestSnapshot snapshot) =>
        snapshot.State is InteractionRequestState.Cancelled or InteractionRequestState.Superseded
        || (snapshot.State == InteractionRequestState.Resolved && snapshot.Resolution?.Kind != InteractionResolutionKind.Approved);

    /// <summary>
    /// True when the owner granted standing permission rather than approving one send, so the
    /// same authority must cover future sends without asking again.
    /// </summary>
    public static bool GrantsStandingScope(InteractionRequestSnapshot snapshot) =>
        IsApproved(snapshot) && string.Equals(snapshot.Resolution?.ChoiceId, "approve-and-allow-scope", StringComparison.Ordinal);
}
