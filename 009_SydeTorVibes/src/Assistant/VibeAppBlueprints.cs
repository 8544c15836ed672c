using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>
/// An app as the builder's model writes it: its name, its entities with their fields and workflow, and its agents; for a
/// built-in kind also its settings (a game, a launcher of installed apps, a system troubleshooter or a calendar weather view).
/// </summary>
public sealed class VibeAppBlueprint
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public List<VibeEntityBlueprint> Entities { get; set; } = new();
    public List<VibeAgentBlueprint> Agents { get; set; } = new();
    public VibeGameBlueprint? Game { get; set; }
    public VibeAppLauncherBlueprint? Launcher { get; set; }
    public VibeSystemTroubleshooterBlueprint? SystemTroubleshooter { get; set; }
    public VibeCalendarWeatherSpec? CalendarWeather { get; set; }
}

/// <summary>One entity of a <see cref="VibeAppBlueprint"/>; <see cref="WorkflowField"/> names the select field <see cref="Workflow"/> runs on.</summary>
public sealed class VibeEntityBlueprint
{
    public string? Name { get; set; }
    public string? Plural { get; set; }
    public List<VibeFieldBlueprint> Fields { get; set; } = new();
    public string? WorkflowField { get; set; }
    public VibeWorkflowBlueprint? Workflow { get; set; }
}

/// <summary>One field of a <see cref="VibeEntityBlueprint"/>; <see cref="Type"/> is a type word such as <c>long_text</c>.</summary>
public sealed class VibeFieldBlueprint
{
    public string? Label { get; set; }
    public string? Type { get; set; }
    public bool Required { get; set; }
    public List<string> Options { get; set; } = new();
    /// <summary>For a reference field: the name of the entity it points at.</summary>
    public string? References { get; set; }
}

/// <summary>One agent of a <see cref="VibeAppBlueprint"/>; it runs by itself at <see cref="TimesOfDay"/> when any are given.</summary>
public sealed class VibeAgentBlueprint
{
    public string? Name { get; set; }
    public string? Instruction { get; set; }
    public List<string> TimesOfDay { get; set; } = new();
    public bool WeekdaysOnly { get; set; }
}

/// <summary>A change request as the builder's model turns it into changes.</summary>
public sealed class VibeAppEditBlueprint
{
    public List<VibeAppEditChange> Changes { get; set; } = new();
}

/// <summary>One change of a <see cref="VibeAppEditBlueprint"/>: an action word, the entity and field it is on, and its value.</summary>
public sealed class VibeAppEditChange
{
    public string? Action { get; set; }
    public string? Entity { get; set; }
    public string? Field { get; set; }
    public string? Value { get; set; }
    public List<string> Options { get; set; } = new();
}
