using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Surfaces a user consent prompt when a skill is enabled and requires
/// Write/Execute/Admin permissions. Implementations bridge to whatever
/// UI the host uses (TUI modal, GUI dialog, CLI prompt).
/// </summary>
public interface ISkillPermissionConsentService
{
    /// <summary>
    /// Raised when a consent prompt is ready for the user. Host UI subscribes
    /// and shows the prompt; the user's decision must be routed back via
    /// <see cref="Respond"/>.
    /// </summary>
    event EventHandler<PermissionConsentRequest>? ConsentRequested;

    /// <summary>
    /// Blocking wait until the user approves/denies or the token cancels.
    /// On cancellation or timeout the caller MUST treat this as a denial
    /// (fail-closed); `PermissionConsentResult.Approved=false`.
    /// </summary>
    Task<PermissionConsentResult> RequestConsentAsync(
        PermissionConsentRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Host calls this once the user has made a choice, releasing the
    /// waiting <see cref="RequestConsentAsync"/> caller.
    /// </summary>
    void Respond(string requestId, bool approved, PermissionGrantScope scope = PermissionGrantScope.Once);
}
