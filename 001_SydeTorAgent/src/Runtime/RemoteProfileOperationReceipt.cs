using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Durable record of one remote profile operation: planned before the tool runs, then applied or
/// failed.
/// </summary>
public sealed record RemoteProfileOperationReceipt(
    string ToolId,
    Guid OperationId,
    ToolSideEffect SideEffect,
    string State,
    string? Error = null)
{
    public string? Authority { get; init; }

    /// <summary>The person's request in plain words.</summary>
    public string? Request { get; init; }

    /// <summary>The tool input as submitted.</summary>
    public JsonObject? Input { get; init; }
}
