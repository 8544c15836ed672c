/*
 * Defines immutable records for a crystal's safety envelope, summary template, referenced tools
 * and per-step outcomes. FromToolDescriptor converts a catalog tool entry into the crystal's own
 * tool shape by mapping its side effect through CrystalWireNames and copying its schema.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Safety envelope for a crystal. Declares the side-effects the
/// steps may exercise and whether execution requires confirmation.
/// </summary>
public sealed record CrystalSafetyPolicy
{
    /// <summary>
    /// Defaults to an empty list, so a policy built without this property declares no side effects.
    /// </summary>
    public IReadOnlyList<CrystalSideEffect> AllowedSideEffects { get; init; } = [];

    /// <summary>
    /// Defaults to false when left unset.
    /// </summary>
    public bool RequireConfirmation { get; init; }
}

/// <summary>Declared output shape for a crystal.</summary>
public sealed record CrystalOutputSpec
{
    /// <summary>
    /// Marked required, so every output spec must supply a template when it is constructed.
    /// </summary>
    public required string SummaryTemplate { get; init; }
}

/// <summary>
/// A tool the procedure wants to reference.
/// </summary>
/// <param name="ToolId">Stable tool identifier.</param>
/// <param name="SideEffect">Declared privilege envelope for the call.</param>
/// <param name="InputSchema">Optional JSON schema describing tool arguments.</param>
/// <param name="ImplementationFingerprint">Optional implementation hash/version token.</param>
public sealed record CrystalToolDescriptor(
    string ToolId,
    CrystalSideEffect SideEffect,
    JsonObject? InputSchema = null,
    string? ImplementationFingerprint = null)
{
    public static CrystalToolDescriptor FromToolDescriptor(SydeTor.Agent.Catalog.ToolDescriptor descriptor)
    {
        // A null descriptor throws here, before any of its fields are read.
        ArgumentNullException.ThrowIfNull(descriptor);

        // The input schema is deep-cloned, so later edits to the catalog's JsonObject leave this
        // record unchanged; a null schema stays null.
        return new CrystalToolDescriptor(
            descriptor.ToolId,
            CrystalWireNames.FromToolSideEffect(descriptor.SideEffect),
            descriptor.InputSchema?.DeepClone().AsObject(),
            descriptor.ImplementationFingerprint);
    }
}

/// <summary>
/// Observed outcome for a single step in a crystal invocation.
/// </summary>
public sealed record CrystalStepOutcome(
    string StepId,
    string InvocationId,
    bool WasDispatched,
    bool OutcomeUncertain,
    int? ExitCode,
    bool TimedOut,
    bool Passed,
    string? FailureMessage,
    string? ScrubbedTailSnippet);
