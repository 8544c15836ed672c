namespace SydeTor.Vibes.Models;

/// <summary>
/// Declarative description of a computed field. A plain <see cref="VibeComputeKind.Formula"/>
/// is same-entity math; a <see cref="VibeComputeKind.Rollup"/> aggregates a child entity's
/// field.
/// </summary>
public sealed class VibeComputeSpec
{
    public VibeComputeKind Kind { get; set; }

    public string? Expression { get; set; }

    /// <summary>
    /// The Rollup* members only matter for the Rollup kind. A Formula spec reads Expression
    /// instead.
    /// </summary>
    public string? RollupEntityId { get; set; }

    public string? RollupMatchField { get; set; }

    public VibeAggregate RollupAggregate { get; set; }

    public string? RollupValueField { get; set; }
}
