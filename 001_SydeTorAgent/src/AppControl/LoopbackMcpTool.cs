using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// An MCP tool an app exposes as one of its capabilities.
/// </summary>
/// <param name="Name">App-local tool name.</param>
/// <param name="Description">Human-readable description of the tool.</param>
/// <param name="InputSchema">JSON schema for the arguments.</param>
/// <param name="ReadOnly">Whether the tool only reads state.</param>
/// <param name="Invoke">
/// The work. Receives the arguments and returns the tool result as a
/// <see cref="LoopbackMcpToolResult"/>.
/// </param>
public sealed record LoopbackMcpTool(
    string Name,
    string Description,
    JsonObject InputSchema,
    bool ReadOnly,
    Func<JsonObject, CancellationToken, Task<LoopbackMcpToolResult>> Invoke);

/// <summary>The answer from a <see cref="LoopbackMcpTool"/>.</summary>
public sealed record LoopbackMcpToolResult(string Text, bool IsError = false);
