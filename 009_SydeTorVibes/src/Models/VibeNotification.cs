using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>Store-backed event log entry.</summary>
public sealed class VibeNotification
{
    /// <summary>
    /// A new notification gets a fresh 32-character hex id, with no hyphens because of the "N"
    /// format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AutomationId { get; set; }
    public string AgentId { get; set; }
    public string RecordId { get; set; }
    /// <summary>
    /// Severity is free text and defaults to "info".
    /// </summary>
    public string Severity { get; set; } = "info";
    public string Title { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// Set to UTC time when the object is constructed, not when it is stored.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null until the notification is marked read.
    /// </summary>
    public DateTime? ReadUtc { get; set; }

    /// <summary>The rule (automation or agent) that wrote the entry: its <see cref="Title"/>.</summary>
    [JsonIgnore]
    public string RuleName => Title;

    /// <summary>The entry's text: its <see cref="Body"/>.</summary>
    [JsonIgnore]
    public string Message => Body;

    /// <summary>False for an entry of "error" severity.</summary>
    [JsonIgnore]
    public bool Success => !string.Equals(Severity, "error", StringComparison.OrdinalIgnoreCase);
}
