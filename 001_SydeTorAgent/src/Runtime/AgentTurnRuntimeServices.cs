/*
 * Declares the per-turn runtime services: a filter that returns a tool list for a request and
 * profile, a workspace root resolver whose result may be null, a help topic catalog and an
 * intervention monitor. The monitor works in two calls: CaptureMarker returns a long, which is
 * later passed to WasInterventionObserved.
 */
using SydeTor.Agent.Admission;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public interface IAgentTurnToolFilter
{
    ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(
        AgentTurnRequest request, AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools, CancellationToken ct = default);
}

public interface IAgentTurnWorkspaceResolver
{
    ValueTask<string?> ResolveWorkspaceRootAsync(
        AgentTurnRequest request, CancellationToken ct = default);
}

public interface IApplicationHelpCatalog
{
    /// <summary>Complete application, administration and web-tool description.</summary>
    IReadOnlyList<ApplicationHelpTopic> Topics { get; }
}

public interface IAgentTurnInterventionMonitor
{
    long CaptureMarker();
    bool WasInterventionObserved(long marker);
}

public enum TurnErrorKind { General, CompletionValidation }

public enum TurnImageAnalysisStatus { Analyzed, NoUsableRoute, RouteFailed, EmptyResponse }
