namespace SydeTor.Vibes.Models;

/// <summary>
/// One referencing-field's contribution to a <see cref="VibeDeleteImpact"/> — how many
/// dependent rows exist, what would happen to them, and whether that alone blocks the
/// delete.
/// </summary>
public sealed class VibeDeleteImpactItem
{
    /// <summary>The entity doing the referencing (not the entity being deleted) — id plus
    /// both a singular and plural display name.</summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>
    /// CountedNoun uses this singular name only when Count is exactly 1. Zero takes the plural, as
    /// in "0 Items".
    /// </summary>
    public string EntityName { get; set; } = string.Empty;

    public string EntityNamePlural { get; set; } = string.Empty;

    /// <summary>The reference field's own column name and display label.</summary>
    public string FieldName { get; set; } = string.Empty;

    public string FieldLabel { get; set; } = string.Empty;

    public VibeDeletePolicy Policy { get; set; }

    /// <summary>How many rows currently reference the record being deleted through this
    /// field — populated even when <see cref="Blocked"/> is true.</summary>
    public int Count { get; set; }

    public bool Blocked { get; set; }

    /// <summary>A human-readable sentence explaining the impact, shown verbatim when
    /// the item is blocked.</summary>
    public string? Reason { get; set; }

    /// <summary>The count followed by the singular or plural entity name.</summary>
    public string CountedNoun => $"{Count} {(Count == 1 ? EntityName : EntityNamePlural)}";

    /// <summary>A display sentence for this one impact row.</summary>
    public string Describe()
    {
        // A blocked item with a blank Reason does not return here. It falls through to the policy
        // sentence below.
        if (Blocked && !string.IsNullOrWhiteSpace(Reason)) return Reason!;

        // Cascade and ClearReference get their own sentences. Any other policy is described as
        // links that still exist.
        return Policy switch
        {
            VibeDeletePolicy.Cascade => $"{CountedNoun} linked through “{FieldLabel}” will also be deleted.",
            VibeDeletePolicy.ClearReference => $"The “{FieldLabel}” link on {CountedNoun} will be cleared.",
            _ => $"{CountedNoun} still link to it through “{FieldLabel}”.",
        };
    }
}
