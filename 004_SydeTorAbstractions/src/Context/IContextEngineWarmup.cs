/*
 * Warms the engine for a given pack request; completion carries no result.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextEngineWarmup
{
    Task WarmAsync(ContextPackRequest request, CancellationToken ct = default);
}
