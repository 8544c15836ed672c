/*
 * Holds the mutable shape of an automation rule: a trigger kind, condition filters that reuse the
 * view filter type, and an ordered action list. Every string and collection gets a non-null
 * default, so a freshly created rule never holds null there.
 */
namespace SydeTor.Vibes.Models;

/// <summary>
/// A declarative rule: when the trigger fires and every condition filter matches,
/// the listed actions run in order.
/// </summary>
public sealed class VibeAutomationRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public VibeAutomationTrigger Trigger { get; set; } = VibeAutomationTrigger.None;
    public List<VibeViewFilter> Conditions { get; set; } = [];
    public List<VibeAutomationAction> Actions { get; set; } = [];
}

public enum VibeAutomationTrigger
{
    None,
    IntervalMinutes,
    DailyAtTime,
    ModelActiveChanged,
    PropertyChanged,
}

public sealed class VibeAutomationAction
{
    public string Type { get; set; } = "";
    /// <summary>
    /// Keys match case-sensitively, so "Delay" and "delay" are separate entries.
    /// </summary>
    public Dictionary<string, object?> Params { get; set; } = new(StringComparer.Ordinal);
    public string? Cron { get; set; }
    public VibeCalendarWeatherSpec? Weather { get; set; }
}

public sealed class VibeCalendarWeatherSpec
{
    public string Branch { get; set; } = "";
    /// <summary>
    /// Nullable, so an absent threshold stays distinct from zero.
    /// </summary>
    public int? Threshold { get; set; }
}
