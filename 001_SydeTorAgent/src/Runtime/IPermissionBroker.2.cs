using SydeTor.Skills.Models;
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Bridges tool permission requests from out-of-process agents back to the UI.
/// An agent subprocess calls <see cref="RequestAsync"/> and waits; the host process
/// subscribes via <see cref="Subscribe"/> to a request queue and responds with
/// <see cref="Respond"/>.
/// </summary>
public interface IPermissionBroker
{
    /// <summary>Subscribe to incoming permission requests from out-of-process agents.</summary>
    IDisposable Subscribe(Action<PendingPermissionRequest> onRequest);

    /// <summary>Called by the UI layer when the user approves or denies a pending request.</summary>
    void Respond(string requestId, bool approved, PermissionGrantScope scope);

    /// <summary>Called by the out-of-process agent subprocess to request permission.</summary>
    Task<PermissionConsentResult> RequestAsync(
        PermissionConsentRequest request,
        CancellationToken ct = default);
}
