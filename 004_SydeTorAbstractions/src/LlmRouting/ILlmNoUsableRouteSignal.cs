/*
 * A read-only flag; nothing in this interface sets or clears it.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface ILlmNoUsableRouteSignal
{
    bool NoUsableRoute { get; }
}
