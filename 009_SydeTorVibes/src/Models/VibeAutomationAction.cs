namespace SydeTor.Vibes.Models;

/// <summary>
/// One action of a <see cref="VibeAutomationRule"/>: set <see cref="Field"/> to <see cref="Value"/>
/// on the matching record, or send a notification with <see cref="Message"/>.
/// </summary>
public sealed class VibeAutomationAction
{
    public VibeAutomationActionKind Kind { get; set; }

    /// <summary><see cref="VibeAutomationActionKind.SetField"/>: the field to set.</summary>
    public string? Field { get; set; }

    public string? Value { get; set; }

    /// <summary><see cref="VibeAutomationActionKind.Notify"/>: the notification text; null gives a generated one.</summary>
    public string? Message { get; set; }
}
