namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// A steering transport (see <see cref="ChatSteeringSession.Transport"/>) that can leave the
/// provider context it is attached to, so the engine may change that context's boundary
/// (compaction or a route change) without the transport writing into the old one.
/// </summary>
public interface IChatContextBoundaryTransport : IAsyncDisposable
{
    /// <summary>False when the transport cannot detach now; the caller then keeps the boundary as it is.</summary>
    Task<bool> TryDetachAsync(CancellationToken ct = default);
}
