namespace SydeTor.Agent.Runtime;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

public sealed record AgentToolRoutingRequest
{
    public required string ConversationId { get; init; }
    /// <summary>
    /// System.Text.Json skips the two JsonIgnore properties below in both directions, so they are
    /// lost whenever a request is serialized and read back.
    /// </summary>
    public required string UserMessage { get; init; }

    /// <summary>
    /// Original authenticated human turn for the full turn. When null, callers
    /// may treat <see cref="UserMessage"/> as the original request.
    /// </summary>
    [JsonIgnore]
    public string? AuthenticatedOriginalUserMessage { get; init; }

    /// <summary>
    /// Explicit user override for this turn. False or null leaves tools enabled;
    /// true withholds tools for the turn without changing profile policy.
    /// </summary>
    [JsonIgnore]
    public bool? ToolsWithheldByUser { get; init; }
    public required AgentProfileSnapshot Profile { get; init; }
    public required IReadOnlyList<ToolDescriptor> CandidateTools { get; init; }
    public CurrentViewSnapshot? CurrentView { get; init; }
    public AgentRepairAuthority? RepairAuthority { get; init; }
    public AgentCommunicationScopeKind CommunicationScopeKind { get; init; }

    /// <summary>
    /// External transports may pass false until a current authenticated HTTP/WS
    /// caller explicitly requests an independent cleanup pass.
    /// </summary>
    public bool CommunicationScopeUserInitiated { get; init; }
}

public sealed record AgentToolRoutingResult
{
    public required IReadOnlyList<ToolDescriptor> Tools { get; init; }
    public required ToolRoutingMetadata Metadata { get; init; }

    /// <summary>
    /// Applied is false and the given list is returned as is, so both counts equal tools.Count and
    /// the ids keep its order.
    /// </summary>
    public static AgentToolRoutingResult Unchanged(IReadOnlyList<ToolDescriptor> tools, string reason) => new()
    {
        Tools = tools,
        Metadata = new ToolRoutingMetadata
        {
            Applied = false,
            Reason = reason,
            CandidateCount = tools.Count,
            SelectedCount = tools.Count,
            SelectedToolIds = tools.Select(t => t.ToolId).ToList(),
        },
    };

    /// <summary>
    /// Applied is true with nothing selected. candidateCount is kept, so the metadata still records
    /// how many tools were dropped. Tools and ids are empty, never null.
    /// </summary>
    public static AgentToolRoutingResult Empty(int candidateCount, string reason) => new()
    {
        Tools = System.Array.Empty<ToolDescriptor>(),
        Metadata = new ToolRoutingMetadata
        {
            Applied = true,
            Reason = reason,
            CandidateCount = candidateCount,
            SelectedCount = 0,
            SelectedToolIds = System.Array.Empty<string>(),
        },
    };
}
