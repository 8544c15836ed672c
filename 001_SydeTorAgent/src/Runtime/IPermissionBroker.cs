using System.Threading.Channels;
using SydeTor.Agent.Interactions;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Broker that forwards permission-consent requests from routine skill
/// dispatch to one or more interested consumers. Routine dispatch calls
/// <see cref="RequestAsync"/>; consumers subscribe with <see cref="Subscribe"/>
/// to receive a <see cref="PendingPermissionRequest"/> when the user must
/// respond via <see cref="Respond"/> or <see cref="RespondAsync"/>.
/// </summary>
public interface IPermissionBroker
{
    IDisposable Subscribe(Action<PendingPermissionRequest> onRequest);
    void Respond(string requestId, bool approved, PermissionGrantScope scope);

    Task<PermissionConsentResult> RequestAsync(
        PermissionConsentRequest request, CancellationToken ct = default);

    /// <summary>
    /// By default this calls Respond synchronously and ignores ct. Implementations that need real
    /// asynchronous work must override it.
    /// </summary>
    Task RespondAsync(
        string requestId, bool approved, PermissionGrantScope scope,
        CancellationToken ct = default)
    {
        Respond(requestId, approved, scope);
        return Task.CompletedTask;
    }

    /// <summary>Seeds a live InteractionStore projection before submission.</summary>
    void RegisterInteractionProjection(InteractionRequestCreate request) { }

    /// <summary>Applies any durable responses written by another process.</summary>
    Task ReconcileInteractionsAsync(CancellationToken ct = default) =>
        Task.CompletedTask;
}
