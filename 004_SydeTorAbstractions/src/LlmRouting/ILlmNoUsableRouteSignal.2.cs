namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Higher-level automation can opt into recovering from an LLM provider
/// result that reports no usable route.
/// The provider contract remains unchanged.
/// </summary>
public interface ILlmNoUsableRouteSignal
{
    bool NoUsableRoute { get; }
}
