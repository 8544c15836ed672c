#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Shared observe / deterministic-step / external-truth-verification / learning shell.
/// The browser-domain specifics (observe prompt, step and verify descriptions,
/// browser-independent truth verification, layout-changed / learning-unavailable
/// status text) are supplied by the caller. This type is NOT a base class.
/// </summary>
public sealed record BrowserProcedureTask
{
    // ---- Procedure identity ----

    /// <summary>
    /// Namespace for the semantic reference. The caller decides owner scoping by
    /// including an owner qualifier in the tool prefix.
    /// </summary>
    public required string ToolPrefix { init; get; }

    /// <summary>Durable in-flight ownership.</summary>
    public required string OwnerId { init; get; }

    /// <summary>Body-capture profile name the read verification + learning objective bind to.</summary>
    public required string ProfileName { init; get; }

    /// <summary>Observe-phase prompt — supplies the task-specific data contract.</summary>
    public required string SystemPrompt { init; get; }

    /// <summary>The observe request (the task / goal statement).</summary>
    public required string Request { init; get; }

    /// <summary>Human-readable task identifier for diagnostics.</summary>
    public required string ObserveDescription { init; get; }

    /// <summary>Step-phase action description for the model's tool schema.</summary>
    public required string StepDescription { init; get; }

    /// <summary>Verify-phase action description for the model's tool schema.</summary>
    public required string VerifyDescription { init; get; }

    /// <summary>Learning scope/site wording + objective binding material.</summary>
    public required string BindingMaterial { init; get; }

    /// <summary>
    /// Identifier of the evidence source, e.g. "xhs.search.api_capture".
    /// </summary>
    public required string VerifierId { init; get; }

    /// <summary>
    /// Wording for the independent truth source, e.g.
    /// "final captured search/list result".
    /// </summary>
    public required string EvidenceMaterial {
        get;
        init;
    }

    /// <summary>Browser-independent external-truth verification.</summary>
    public required Func<CancellationToken, Task<BrowserProcedureProof>> Verify {
        get;
        init;
    }

    /// <summary>Console status for the layout-changed path.</summary>
    public required string LayoutChangedStatus {
        get;
        init;
    }

    /// <summary>Console status for the learning-unavailable path.</summary>
    public required string LearningUnavailableStatus {
        get;
        init;
    }

    /// <summary>Final success message.</summary>
    public required string SuccessMessage {
        get;
        init;
    }

    /// <summary>Extra terminal status names (e.g. click_result).</summary>
    public IReadOnlyCollection<string> ExtraTerminalStatuses {
        get;
        init;
    } = Array.Empty<string>();

    public int MaxIterations {
        get;
        init;
    } = 18;

    public TimeSpan HardTimeout {
        get;
        init;
    } = TimeSpan.FromMinutes(6);
}
