/*
 * Builds one context pack from a pack request, asynchronously and with cancellation.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextPackEngine
{
    Task<ContextPack> BuildContextPackAsync(ContextPackRequest request, CancellationToken ct = default);
}
