/*
 * A named retrieval lane with an integer phase and order, collecting against a lane execution
 * context.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextRetrievalLane
{
    string Name { get; }
    int Phase { get; }
    int Order { get; }

    Task CollectAsync(ContextLaneExecutionContext context, CancellationToken ct = default);
}
