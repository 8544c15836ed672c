/*
 * Wraps an optional workspace-change observation around a tool dispatch so that observer failures
 * degrade to debug logging instead of breaking the call. BeginAsync returns null when there is no
 * observer, the observer returns null, or it throws while not cancelled. Callers then ask
 * HasChangedAsync after dispatch and dispose the wrapper.
 */
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.Catalog;

internal sealed class ToolWorkspaceObservation : IDisposable
{
    private IToolWorkspaceObservation inner;
    private ILogger logger;
    public ToolWorkspaceObservation(IToolWorkspaceObservation inner, ILogger logger)
    {
        this.inner = inner;
        this.logger = logger;
    }

    internal static async Task<ToolWorkspaceObservation?> BeginAsync(
        IToolWorkspaceObserver? observer,
        string root,
        ToolDescriptor tool,
        object? input,
        ILogger logger,
        CancellationToken ct)
    {
        if (observer is null) return null;
        // Errors are swallowed only while the token is not cancelled, so cancellation still
        // propagates.
        try
        {
            var inner = await observer.BeginAsync(root, tool.ToolId, tool.EffectiveSideEffect(input), ct).ConfigureAwait(false);
            return inner is null ? null : new ToolWorkspaceObservation(inner, logger);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "Could not establish workspace change evidence for {Tool}", tool.ToolId);
            return null;
        }
    }

    internal async Task<bool> HasChangedAsync(CancellationToken ct)
    {
        // Any failure is reported as no change.
        try { return await inner.HasChangedAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { logger.LogDebug(ex, "Could not verify workspace change after tool dispatch"); return false; }
    }

    public void Dispose()
    {
        try { inner.Dispose(); }
        catch (Exception ex) { logger.LogDebug(ex, "Could not close workspace observation"); }
    }
}
