using System.Security.Cryptography;
using SydeTor.Abstractions.Agents;

namespace SydeTor.Agent.Workflows;

/// <summary>
/// Labels the reported progress of workflow steps, maps an overview phase onto
/// the generic activity journey, and answers which lifecycle stage is current
/// for the step dots without the view duplicating this rule.
/// </summary>
public static class AgentWorkProgress
{
    /// <summary>The activity label for a step, for the current instructions version only.</summary>
    public static string? StepLabel(
        IEnumerable<AgentWorkflowStepProgress> reports,
        string version,
        string stepId,
        bool running)
    {
        // Reports for other instruction versions are ignored, and the newest report comes first.
        var current = reports
            .Where(p => p.Version == version)
            .OrderByDescending(p => p.RecordedUtc)
            .ToList();
        var latest = current.FirstOrDefault(p => p.StepId == stepId);
        // "Working now" needs the agent to be running and this step to hold the newest report of
        // all steps; otherwise it reads "Started".
        return latest is null ? null : latest.State switch
        {
            "working" => running && current[0] == latest ? "Working now" : "Started",
            "done" => "Reported done",
            "skipped" => "Skipped",
            "blocked" => "Needs attention",
            _ => null
        };
    }

    /// <summary>The journey stage (1 Do, 2 Remember, 3 Finish), or -1 before one.</summary>
    public static int ActiveStage(AgentWorkPhase phase) => phase switch
    {
        AgentWorkPhase.Working or AgentWorkPhase.Waiting => 1,
        AgentWorkPhase.Checking => 2,
        AgentWorkPhase.DeliveryBlocked or AgentWorkPhase.Completed => 3,
        _ => -1,
    };

    /// <summary>The dot a stage shows for this phase: waiting is Do-as-holding.</summary>
    public static string StageState(int index, AgentWorkPhase phase)
        => phase switch
        {
            AgentWorkPhase.Completed when index == 3 => "done",
            AgentWorkPhase.Waiting when index == 1 => "waiting",
            AgentWorkPhase.DeliveryBlocked when index == 3 => "waiting",
            _ => index == ActiveStage(phase) ? "current" : "planned",
        };
}
