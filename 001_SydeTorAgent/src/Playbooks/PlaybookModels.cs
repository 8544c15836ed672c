/*
 * Defines the immutable data a playbook reports: enums for a step's execution lane and status, a
 * record for one evaluated step, and a positional catalog summary record per playbook. Members are
 * init-only, so values are fixed once an instance is built.
 */
using System.Text.Json.Serialization;
using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.Playbooks;

/// <summary>How a step may satisfy its work: human discipline vs. runtime execution.</summary>
public enum PlaybookStepExecutionLane
{
    /// <summary>Human must accept before the step may complete.</summary>
    HumanLed = 0,
    /// <summary>The agent performed the work (MCP tool, service call, or runtime actuator).</summary>
    Agentic = 1,
    /// <summary>Either lane can satisfy the step (e.g. a store may be edited by hand).</summary>
    Flexible = 2,
}

/// <summary>Completion status for a playbook step.</summary>
public enum PlaybookStepStatus
{
    /// <summary>The phase exists but the customer has not reached it.</summary>
    Planned = 0,
    /// <summary>The customer is currently working the phase.</summary>
    Active = 1,
    /// <summary>The phase is done.</summary>
    Complete = 2,
    /// <summary>Non-blocking follow-up remains.</summary>
    OpenFollowUp = 3,
    /// <summary>The phase needs attention before it can complete.</summary>
    NeedsAttention = 4,
}

/// <summary>Artifact snippet attached to a playbook step.</summary>
public sealed record PlaybookArtifactSnippet(
    string FilePath,
    string Language,
    string Snippet);

/// <summary>Evaluated setup step surfaced by a playbook.</summary>
public sealed record PlaybookStepEvaluation
{
    /// <summary>
    /// Every member marked required must be set in the object initializer, or the code will not
    /// compile.
    /// </summary>
    public required int StepNumber { get; init; }
    /// <summary>Stable catalog id for the step.</summary>
    public required string StepId { get; init; }
    public required string Title { get; init; }
    public required string PlainSummary { get; init; }
    public required PlaybookStepExecutionLane Lane { get; init; }
    /// <summary>Planned / Active / Complete / OpenFollowUp / NeedsAttention.</summary>
    public required PlaybookStepStatus Status { get; init; }
    public required string LiveEvidenceSummary { get; init; }
    /// <summary>
    /// The nullable members from here on may be left unset, and readers must treat null as absent.
    /// </summary>
    public string? NextActionPrompt { get; init; }
    public SetupMissingDetails? MissingDetails { get; init; }
    public PlaybookSecretHandoff? SecretHandoff { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so a step built without snippets carries an empty list
    /// rather than null. Record equality compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<PlaybookArtifactSnippet> Artifacts { get; init; } = [];
    public string? VerificationToolName { get; init; }
    public string? CrmInspectionPath { get; init; }
    public PlaybookGuidedCoach? GuidedCoach { get; init; }
}

/// <summary>
/// These members take the implicit values 0, 1 and 2 in declaration order, unlike the explicitly
/// numbered enums above. Reordering them would change any stored numeric value.
/// </summary>
public enum PlaybookCatalogTier
{
    Free,
    Official,
    Commercial,
}

/// <summary>
/// Arguments bind by position, so positional callers must keep this parameter order. Equality
/// compares TriggerPhrases by reference.
/// </summary>
public sealed record PlaybookCatalogSummary(
    string Id,
    string Version,
    string Title,
    string Summary,
    string OutcomePromise,
    string Category,
    PlaybookCatalogTier Tier,
    string Publisher,
    string PriceDisplay,
    string? RequiredProductCode,
    bool IsEntitled,
    int CompletedSteps,
    int TotalSteps,
    int ProgressPercent,
    bool IsFullyOperational,
    string? CurrentStepTitle,
    string? McpPromptName,
    IReadOnlyList<string> TriggerPhrases);
