/*
 * Records for agents installed from a library. The first is the installation metadata that binds a
 * profile and scheduled task to a template version, its source bindings and an owning device. The
 * second is a view of an installed agent with its schedule, its enabled and update flags, and its
 * last and next run. The installation record derives the distinct source ids and web origins from
 * its bindings on each access.
 */
using System.Security.Cryptography;

namespace SydeTor.Agent.Library;

public sealed record AgentLibraryInstallation
{
    public int SchemaVersion { get; init; } = 1;
    public Guid ProfileId { get; init; }
    public Guid ScheduledTaskId { get; init; }
    public string TemplateId { get; init; } = "";
    public string TemplateVersion { get; init; } = "";
    public string Source { get; init; } = "";
    public Guid OwningDeviceId { get; init; }
    public IReadOnlyList<AgentLibrarySourceBinding> Sources { get; init; } = Array.Empty<AgentLibrarySourceBinding>();
    public string BrowserMode { get; init; } = "lanverel-browser";
    public DateTime InstalledAtUtc { get; init; }
    public string OriginalInstructionsSha256 { get; init; } = "";
    public bool WasCustomized { get; init; }

    /// <summary>
    /// A source bound more than once appears only once.
    /// </summary>
    public Guid[] SourceIds => Sources.Select(s => s.SourceId).Distinct().ToArray();
    public string[] AllowedOrigins => Sources
        .Select(s => new Uri(s.HomeUrl).GetLeftPart(UriPartial.Authority))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}

public sealed record InstalledLibraryAgent
{
    public Guid ProfileId { get; init; }
    public Guid ScheduledTaskId { get; init; }
    public string Name { get; init; } = "";
    public string TemplateId { get; init; } = "";
    public string TemplateVersion { get; init; } = "";
    public string Instructions { get; init; } = "";
    public string CronExpression { get; init; } = "";
    public bool IsEnabled { get; init; }
    public bool IsOnThisDevice { get; init; }
    public bool UpdateAvailable { get; init; }
    public DateTime? LastRunAt { get; init; }
    public string? LastRunStatus { get; init; }
    public string? LastRunOutput { get; init; }
    public DateTime? NextRunAt { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an agent with no bindings has no sources rather than a missing
    /// collection.
    /// </summary>
    public IReadOnlyList<AgentLibrarySourceBinding> Sources { get; init; } = Array.Empty<AgentLibrarySourceBinding>();
}
