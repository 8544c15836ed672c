/*
 * The session is held until it is disposed; standard local inference must stop when
 * PreemptionToken fires, and Activate returns its own disposable, so the device claim and the
 * session have separate lifetimes.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Owns an exclusivity lease for local-runtime administration. Standard local
/// inference must respect <see cref="PreemptionToken"/>; administration can
/// gracefully cancel active standard work and wait for it to drain.
/// </summary>
public interface ILocalLlmRuntimeExclusiveSession : IDisposable
{
    CancellationToken PreemptionToken { get; }

    /// <summary>
    /// Marks the session as holding the local device. Idempotent. Until this
    /// is called, local work for the session is queued rather than in use.
    /// </summary>
    IDisposable Activate();
}
