using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Upgrades the exact live tool-card header to the original completion payload stored by the
/// public thread. This is a rendering lookup only; it grants and executes no tool authority.
/// </summary>
public interface IToolCallPresentationPayloadReader
{
    /// <summary>
    /// Null when no stored payload matches this header.
    /// </summary>
    Task<ToolCallPresentationPayload?> ReadToolCallPayloadAsync(
        ToolCallPresentationHeader header,
        CancellationToken ct = default);
}
