using SydeTor.Agent.Catalog;
using SydeTor.Agent.Interactions;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// Configuration for one delegated-app control profile tool surface. The grant fields
/// (<see cref="Authority"/>/<see cref="ValidateAuthority"/>) default to an always-valid
/// local authority for direct use; a relay connection overrides them to enforce the
/// grant — the provider stays decoupled from grants.
/// </summary>
public sealed class AppControlOptions
{
    /// <summary>The controlled app this surface serves.</summary>
    public required string App { get; init; }

    /// <summary>Human-readable name of the controlled app.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The control profile this surface belongs to.</summary>
    public required Guid ProfileId { get; init; }

    /// <summary>The grant this surface operates under.</summary>
    public required Guid GrantId { get; init; }

    /// <summary>Authority id the provider advertises and that journal rows carry.</summary>
    public string Authority { get; init; } = "local-app-control";

    /// <summary>
    /// Checks the grant before every catalog query/attempt. Throws to reject.
    /// Always-valid by default.
    /// </summary>
    public Func<CancellationToken, Task> ValidateAuthority { get; init; } = _ => Task.CompletedTask;

    /// <summary>Receipt sink for journaled attempts.</summary>
    public Func<RemoteProfileOperationReceipt, CancellationToken, Task> RecordReceipt { get; init; } =
        (_, _) => Task.CompletedTask;

    /// <summary>Catalog filter; return false to hide a discovered tool from this surface. Offers every tool by default.</summary>
    public Func<ToolDescriptor, bool> IsOffered { get; init; } = _ => true;

    /// <summary>
    /// The top-layer UI question hook — host-supplied:
    /// (question, public reason) → answer. When null the controller stays agent-only.
    /// </summary>
    public Func<string, string, CancellationToken, Task<string>>? Ask { get; init; }

    /// <summary>Durable approval queue for controlled writes.</summary>
    public IInteractionRequestService? Approvals { get; init; }

    /// <summary>Grant-scoped standing rules surface.</summary>
    public IConnectedAgentStandingAuthorizer? StandingAuthorizer { get; init; }

    /// <summary>
    /// Fires when a controlled intent parks awaiting approval.
    /// </summary>
    public Func<AppControlApprovalPending, CancellationToken, Task>? OnApprovalPending { get; init; }

    /// <summary>Delegated control instructions.</summary>
    public string? Instructions { get; init; }
}
