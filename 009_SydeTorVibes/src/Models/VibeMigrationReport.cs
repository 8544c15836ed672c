namespace SydeTor.Vibes.Models;

/// <summary>
/// What an app update did to its stored data: one step per field that was added, dropped, renamed
/// or retyped.
/// </summary>
public sealed class VibeMigrationReport
{
    public List<VibeMigrationOp> Ops { get; set; } = [];

    /// <summary>True when the update changed the stored layout.</summary>
    public bool ChangedData => Ops.Count > 0;

    /// <summary>A one-line summary such as <c>"Saved: added Due date, renamed Note to Notes."</c></summary>
    public string Summary()
    {
        if (Ops.Count == 0) return "Saved.";
        return "Saved: " + string.Join(", ", Ops.Select(op => op.Kind switch
        {
            VibeMigrationOpKind.AddField => $"added {op.Field}",
            VibeMigrationOpKind.DropField => $"removed {op.Field}",
            VibeMigrationOpKind.RenameField => $"renamed {op.Field} to {op.Detail}",
            _ => $"changed the type of {op.Field}",
        })) + ".";
    }
}

/// <summary>One step of a <see cref="VibeMigrationReport"/>; <see cref="Detail"/> holds a rename's new name.</summary>
public sealed record VibeMigrationOp(VibeMigrationOpKind Kind, string Field, string? Detail = null);
