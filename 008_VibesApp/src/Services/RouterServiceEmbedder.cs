using SydeTor.Abstractions.LlmRouting;
using SydeTor.Services.Abstractions;

namespace Vibes.App.Services;

/// <summary>
/// Bridges the app's loaded <see cref="ILlmRouter"/> embedding capability to the
/// optional <see cref="IServiceEmbedder"/> dependency. Embedding acceleration must never block
/// normal chat/tool routing if no in-process embedding adapter is available, so failures return null.
/// </summary>
public sealed class RouterServiceEmbedder : IServiceEmbedder
{
    private static readonly TimeSpan OptionalEmbeddingTimeout = TimeSpan.FromSeconds(2);
    private readonly ILlmRouter _router;

    public RouterServiceEmbedder(ILlmRouter router)
    {
        _router = router;
    }

    public async Task<float[]?> EmbedAsync(string text, CancellationToken ct = default)
    {
        try
        {
            // Checked before starting the router call so an already-cancelled request throws
            // instead of launching work that would be abandoned.
            ct.ThrowIfCancellationRequested();
            var embeddingTask = _router.GenerateEmbeddingAsync("text-embedding", text);
            // The delay shares the caller's token, so cancellation finishes it as cancelled and
            // the await below rethrows; a timeout finishes it normally and takes the null path.
            var completed = await Task.WhenAny(embeddingTask, Task.Delay(OptionalEmbeddingTimeout, ct)).ConfigureAwait(false);

            // Manual skill invocation must never wait behind an unavailable optional embedding
            // adapter. The abandoned embedding task still consumes its own exception so a late
            // provider failure cannot surface as an unobserved task in the MAUI host.
            if (!ReferenceEquals(completed, embeddingTask))
            {
                _ = embeddingTask.ContinueWith(
                    _ => _.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                return null;
            }

            var result = await embeddingTask.ConfigureAwait(false);
            // A failed result or an empty vector counts as "no embedding", the same as a timeout
            // or an exception.
            return result is { Success: true, Vector: { Length: > 0 } } ? result.Vector : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
