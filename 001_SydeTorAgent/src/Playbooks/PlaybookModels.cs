/*
 * Defines the immutable data a playbook reports: a
 * record for one evaluated step, and a positional catalog summary record per playbook. Members are
 * init-only, so values are fixed once an instance is built.
 */
using System.Text.Json.Serialization;
using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.Playbooks;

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
