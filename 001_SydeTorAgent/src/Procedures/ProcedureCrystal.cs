/*
 * Immutable records that describe one replayable procedure step by step. A CrystalStep pairs a
 * tool id and a JSON argument object with bindings aimed at JSON pointers in those arguments, plus
 * optional checks on the result. A binding either copies one value from the inputs or from an
 * earlier step's result, or fills a template from named slots, each slot being a CrystalValueRef.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// One flat record serves every precondition kind, and nothing here checks that the set fields
/// match Kind.
/// </summary>
public sealed record CrystalPrecondition
{
    public required CrystalPreconditionKind Kind { get; init; }
    public string? Path { get; init; }
    public string? Sha256 { get; init; }
    public long? MinBytes { get; init; }
    public string? Name { get; init; }
    public string? ToolId { get; init; }
    public string? Pattern { get; init; }
}

public sealed record CrystalValueRef
{
    public required CrystalValueSource Source { get; init; }
    public required string SourcePointer { get; init; }
    public int? StepIndex { get; init; }
    public CrystalSlotSafetyClass? SafetyClass { get; init; }
}

public sealed record CrystalBinding
{
    public required CrystalBindingKind Kind { get; init; }
    public required string TargetPointer { get; init; }
    public CrystalValueSource? Source { get; init; }
    public string? SourcePointer { get; init; }
    /// <summary>
    /// The factories set StepIndex only for PriorResult sources, and DirectInput leaves it null.
    /// </summary>
    public int? StepIndex { get; init; }
    public string? Template { get; init; }
    public IReadOnlyDictionary<string, CrystalValueRef>? Slots { get; init; }

    /// <summary>
    /// A direct binding leaves Template and Slots null, so consumers must branch on Kind before
    /// reading them.
    /// </summary>
    public static CrystalBinding DirectInput(string targetPointer, string sourcePointer) => new()
    {
        Kind = CrystalBindingKind.Direct,
        TargetPointer = targetPointer,
        Source = CrystalValueSource.Input,
        SourcePointer = sourcePointer,
    };

    public static CrystalBinding DirectPriorResult(string targetPointer, int stepIndex, string sourcePointer) => new()
    {
        Kind = CrystalBindingKind.Direct,
        TargetPointer = targetPointer,
        Source = CrystalValueSource.PriorResult,
        SourcePointer = sourcePointer,
        StepIndex = stepIndex,
    };

    /// <summary>
    /// A template binding leaves Source, SourcePointer and StepIndex null, so every value comes
    /// from its slots.
    /// </summary>
    public static CrystalBinding CreateTemplate(string targetPointer, string template, IReadOnlyDictionary<string, CrystalValueRef> slots) => new()
    {
        Kind = CrystalBindingKind.Template,
        TargetPointer = targetPointer,
        Template = template,
        Slots = slots,
    };
}

public sealed record CrystalExpectations
{
    public int? ExitCode { get; init; }
    public string? OutputContains { get; init; }
    public string? OutputNotContains { get; init; }
    /// <summary>
    /// The dictionary type allows null as an expected value.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode?>? JsonPointerEquals { get; init; }
    public IReadOnlyList<string>? JsonPointerExists { get; init; }
}

public sealed record CrystalStep
{
    public const int DefaultTimeoutSeconds = 120;

    public required string Id { get; init; }
    public required string ToolId { get; init; }
    public required CrystalSideEffect SideEffect { get; init; }
    public required JsonObject Arguments { get; init; }
    /// <summary>
    /// An empty array rather than null lets callers enumerate bindings without a null check.
    /// </summary>
    public IReadOnlyList<CrystalBinding> Bindings { get; init; } = Array.Empty<CrystalBinding>();
    /// <summary>
    /// A step built without a TimeoutSeconds initializer gets 120 seconds.
    /// </summary>
    public int TimeoutSeconds { get; init; } = DefaultTimeoutSeconds;
    public CrystalExpectations? Expectations { get; init; }
}
