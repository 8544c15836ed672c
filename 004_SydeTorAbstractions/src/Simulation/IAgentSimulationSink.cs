/*
 * Declares one contract that records a simulation dispatch request and returns its receipt, and
 * another that looks up a receipt, possibly null, for a request.
 */
namespace SydeTor.Abstractions.Simulation;

public interface IAgentSimulationSink
{
    Task<SimulationDispatchReceipt> RecordAsync(
        SimulationDispatchRequest request,
        CancellationToken cancellationToken = default);
}

public interface IAgentSimulationReceiptLookup
{
    Task<SimulationDispatchReceipt?> FindAsync(
        SimulationDispatchRequest request,
        CancellationToken cancellationToken);
}
