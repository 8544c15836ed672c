/*
 * A single async, cancellable entry point that receives one LlmOperationalAlert per call.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface ILlmOperationalAlertSink
{
    Task ReportAsync(LlmOperationalAlert alert, CancellationToken ct = default);
}
