/*
 * Adapts a consent service to the broker interface. Subscribe turns each raised consent request
 * into a PendingPermissionRequest and returns a handle that detaches the handler. Respond and
 * RequestAsync pass straight through to the consent service.
 */
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

public sealed class PermissionBroker : IPermissionBroker
{
    private readonly ISkillPermissionConsentService _consent;

    public PermissionBroker(ISkillPermissionConsentService consent) => _consent = consent;

    public IDisposable Subscribe(Action<PendingPermissionRequest> onRequest)
    {
        // The two lists are built from the same MissingPermissions sequence, so the level at each
        // index belongs to the permission ID at that index.
        EventHandler<PermissionConsentRequest> handler = (_, req) =>
            onRequest(new PendingPermissionRequest(
                req.RequestId, req.SkillId, req.SkillName, req.FunctionName,
                req.MissingPermissions.Select(p => p.PermissionId).ToList(),
                req.MissingPermissions.Select(p => p.Level).ToList()));

        _consent.ConsentRequested += handler;
        // Holding the same handler instance is what lets -= remove it; a new lambda would not
        // match the subscribed delegate.
        return new Unsubscriber(() => _consent.ConsentRequested -= handler);
    }

    public void Respond(string requestId, bool approved, PermissionGrantScope scope) =>
        _consent.Respond(requestId, approved, scope);

    public Task<PermissionConsentResult> RequestAsync(
        PermissionConsentRequest request, CancellationToken ct = default) =>
        _consent.RequestConsentAsync(request, ct);

    private sealed class Unsubscriber : IDisposable
    {
        // Idempotent: only the first Dispose detaches the handler.
        private Action? _dispose;
        public Unsubscriber(Action dispose) => _dispose = dispose;
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
