/*
 * Models one turn's tool-routing step: a request carrying the conversation, user message, profile,
 * candidate tools and optional view and scope details goes into a router, which returns the tools
 * to offer plus metadata for operators. AgentToolRoutingResult has two factories: Unchanged passes
 * the candidates through untouched, and Empty records a selection that kept nothing.
 * NoopAgentToolRouter uses Unchanged, so it keeps every candidate.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Agent.Runtime;

public sealed record AgentToolRoutingRequest
{
    public required string ConversationId { get; init; }

    public required string UserMessage { get; init; }

    public required AgentProfileSnapshot Profile { get; init; }

    public required IReadOnlyList<ToolDescriptor> CandidateTools { get; init; }

    public CurrentViewSnapshot? CurrentView { get; init; }

    public AgentCommunicationScopeKind CommunicationScopeKind { get; init; }

    public bool CommunicationScopeUserInitiated { get; init; }
}

public sealed record AgentToolRoutingResult
{
    public required IReadOnlyList<ToolDescriptor> Tools { get; init; }

    public required ToolRoutingMetadata Metadata { get; init; }

    /// <summary>
    /// Applied is false and both counts equal tools.Count; the same list becomes Tools and its
    /// ToolId values fill SelectedToolIds, so five candidates give CandidateCount 5, SelectedCount
    /// 5 and five ids.
    /// </summary>
    public static AgentToolRoutingResult Unchanged(
        IReadOnlyList<ToolDescriptor> tools,
        string reason) => new()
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
    /// Applied is true because a selection ran and kept nothing; the caller passes candidateCount
    /// since the result holds no tools to count.
    /// </summary>
    public static AgentToolRoutingResult Empty(
        int candidateCount,
        string reason) => new()
        {
            Tools = Array.Empty<ToolDescriptor>(),
            Metadata = new ToolRoutingMetadata
            {
                Applied = true,
                Reason = reason,
                CandidateCount = candidateCount,
                SelectedCount = 0,
                SelectedToolIds = Array.Empty<string>(),
            },
        };
}

/// <summary>
/// Operator-visible result of the optional per-turn tool selection step.
/// The full when-to-reselect policy intentionally lives outside this contract.
/// </summary>
public sealed record ToolRoutingMetadata
{
    public required bool Applied { get; init; }

    public required string Reason { get; init; }

    public required int CandidateCount { get; init; }

    public required int SelectedCount { get; init; }

    public IReadOnlyList<string> SelectedToolIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Default clean-core router. Keeping an all-candidates implementation makes
/// the contract composable without deciding how selected tools are cached or
/// re-selected across later turns.
/// </summary>
public sealed class NoopAgentToolRouter : IAgentToolRouter
{
    /// <summary>
    /// Returns the request's own candidate list, tagged with the reason "no-op router".
    /// </summary>
    public AgentToolRoutingResult Route(AgentToolRoutingRequest request) =>
        AgentToolRoutingResult.Unchanged(request.CandidateTools, "no-op router");
}
