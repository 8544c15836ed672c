namespace SydeTor.Vibes.Models;

/// <summary>
/// A question an app's agent puts to the person using the app, shown on the app page until it is
/// answered or dismissed.
/// </summary>
public sealed class VibeHumanRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public VibeHumanRequestKind Kind { get; set; }

    public VibeHumanRequestStatus Status { get; set; }

    public string Title { get; set; } = string.Empty;

    /// <summary>Name of the agent that asks.</summary>
    public string AgentName { get; set; } = string.Empty;

    public string Question { get; set; } = string.Empty;

    public string? Details { get; set; }

    /// <summary>Answers offered as buttons; an empty list offers none.</summary>
    public List<string> Choices { get; set; } = [];

    /// <summary>Values the agent asks for, one input each.</summary>
    public List<VibeHumanRequestField> RequestedFields { get; set; } = [];

    public string? Response { get; set; }

    /// <summary>The answers to <see cref="RequestedFields"/>, keyed by <see cref="VibeHumanRequestField.Key"/>.</summary>
    public Dictionary<string, string> FieldResponses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? CancelledReason { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? ResolvedUtc { get; set; }
}

/// <summary>One value a <see cref="VibeHumanRequest"/> asks for.</summary>
public sealed class VibeHumanRequestField
{
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    /// <summary>"text", or "secret" for a value typed into a password input.</summary>
    public string ValueType { get; set; } = "text";

    public bool Required { get; set; }
}
