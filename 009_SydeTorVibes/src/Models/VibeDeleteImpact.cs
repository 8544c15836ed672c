namespace SydeTor.Vibes.Models;

/// <summary>
/// The outcome of asking "what would deleting this record cost the rest of this app?"
/// before the user commits — other entities referencing the record, each answered with
/// that reference field's own <see cref="VibeDeletePolicy"/> (cascade, clear, or block).
/// </summary>
public sealed class VibeDeleteImpact
{
    /// <summary>False when any referencing field's <see cref="VibeDeletePolicy"/> blocks
    /// this record's removal while dependent rows exist.</summary>
    public bool Allowed { get; set; } = true;

    /// <summary>One entry per (referencing entity, referencing field) pair — never
    /// aggregated across fields targeting the same entity, since each field's policy
    /// applies independently.</summary>
    public List<VibeDeleteImpactItem> Items { get; set; } = [];

    /// <summary>Total rows that would be cascade-deleted along with this one —
    /// summed across every cascade-policy item that isn't blocked.</summary>
    public int CascadeCount => Items
        .Where(i => i.Policy == VibeDeletePolicy.Cascade && !i.Blocked)
        .Sum(i => i.Count);

    /// <summary>Total reference rows that would be cleared (detached, not
    /// deleted) — summed across every clear-policy item that isn't blocked.</summary>
    public int ClearCount => Items
        .Where(i => i.Policy == VibeDeletePolicy.ClearReference && !i.Blocked)
        .Sum(i => i.Count);

    /// <summary>Every blocking reason, joined for display.</summary>
    public string BlockedSummary => string.Join(" ",
        Items.Where(i => i.Blocked && !string.IsNullOrWhiteSpace(i.Reason))
             .Select(i => i.Reason));
}
