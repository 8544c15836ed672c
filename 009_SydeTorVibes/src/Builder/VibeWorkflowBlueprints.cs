namespace SydeTor.Vibes.Builder;

/// <summary>One state of a <see cref="VibeWorkflowBlueprint"/>, as the builder's model writes it.</summary>
public sealed class VibeWorkflowStateBlueprint
{
    public string Name { get; set; } = string.Empty;
    public bool IsInitial { get; set; }
    public bool IsApproved { get; set; }
    public List<string> Next { get; set; } = new();
}

/// <summary>One approval gate of a <see cref="VibeWorkflowBlueprint"/>, as the builder's model writes it.</summary>
public sealed class VibeWorkflowGuardBlueprint
{
    public string? From { get; set; }
    public string To { get; set; } = string.Empty;
    public List<string> RequireFields { get; set; } = new();
    public string? Message { get; set; }
}
