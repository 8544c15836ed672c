/*
 * Holds one generated app's definition as a mutable object that System.Text.Json reads and writes
 * through the metadata-mode source-generated VibeDefinitionJsonContext. Only settable properties
 * are stored. Members marked JsonIgnore, such as EffectiveType, Entities and the Is/Has flags, are
 * recomputed from the stored values on every read. Most lists start empty and most strings start
 * as empty text, so a freshly built definition can be read without null checks. AccentColor,
 * SourcePrompt and AllowedWebDomains have no initializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>Canonical definition of a Vibe App. Serialized to <c>app.vibe.json</c>.</summary>
public sealed partial class VibeAppDefinition
{
    /// <summary>
    /// Id, Slug, Name and Description start as empty strings, so a new or partly filled definition
    /// never holds null here unless a caller or the JSON sets it.
    /// </summary>
    public string Id          { get; set; } = string.Empty;
    public string Slug        { get; set; } = string.Empty;
    public string Name        { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// When the JSON omits Icon, the deserializer keeps this initializer.
    /// </summary>
    public string Icon        { get; set; } = "🤖";   // emoji shown as the desktop icon

    /// <summary>
    /// Hex accent colour for the app card / desktop icon tint.
    /// </summary>
    public string AccentColor { get; set; }

    /// <summary>
    /// The user's original plain-English request that triggered this app's creation.
    /// </summary>
    public string SourcePrompt { get; set; }

    /// <summary>
    /// What kind of commodity this is.
    /// Null means regular app, which is the original behavior.
    /// </summary>
    public VibeAppKind? Kind { get; set; }

    /// <summary>
    /// Runtime delivery kind. Null preserves the original GraphPanel behavior.
    /// </summary>
    public VibeAppType? Type { get; set; }

    /// <summary>
    /// Delivery kind actually used at runtime: <see cref="Type"/>, or GraphPanel when it is null.
    /// </summary>
    [JsonIgnore]
    public VibeAppType EffectiveType => Type ?? VibeAppType.GraphPanel;

    /// <summary>
    /// Arcade Vibe Game metadata. Present only for <see cref="VibeAppType.Game"/> apps.
    /// </summary>
    public VibeGameSpec? Game { get; set; }

    /// <summary>
    /// Multi-app launcher metadata. Present only for <see cref="VibeAppType.Launcher"/> apps.
    /// </summary>
    public VibeAppLauncherSpec? Launcher { get; set; }

    /// <summary>
    /// Weather-enriched calendar metadata. Present only for
    /// <see cref="VibeAppType.CalendarWeather"/> apps.
    /// </summary>
    public VibeCalendarWeatherSpec? CalendarWeather { get; set; }

    /// <summary>
    /// Application troubleshooting plugin metadata. Present only for
    /// <see cref="VibeAppType.SystemTroubleshooter"/> apps.
    /// </summary>
    public VibeSystemTroubleshooterSpec? SystemTroubleshooter { get; set; }

    // ── Multi-entity ───────────────────────────────────────────────────────────

    /// <summary>
    /// Primary entity — entity #1.
    /// In single-entity apps this holds the SQL table + screen layout directly.
    /// </summary>
    public VibeAppSchema Schema { get; set; } = new();

    /// <summary>
    /// Secondary entities — entity #2, entity #3, etc.
    /// Empty list for single-entity apps (the common case).
    /// </summary>
    public List<VibeAppSchema> SecondaryEntities { get; set; } = [];

    /// <summary>
    /// All entities in a multi-entity App, index 0 = primary / Main.
    /// Single-entity Apps have one entry.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<VibeAppSchema> Entities => [Schema, ..SecondaryEntities];

    // ── Computed helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// The entity with <paramref name="entityId"/> (ignoring case); a blank or unknown id gives the
    /// primary entity.
    /// </summary>
    public VibeAppSchema Entity(string? entityId) =>
        string.IsNullOrWhiteSpace(entityId)
            ? Schema
            : Entities.FirstOrDefault(e => string.Equals(e.EntityId, entityId, StringComparison.OrdinalIgnoreCase)) ?? Schema;

    /// <summary>
    /// True when the App has more than one entity.
    /// </summary>
    [JsonIgnore]
    public bool IsMultiEntity => SecondaryEntities.Count > 0;

    /// <summary>
    /// True if any one of three sources says game: IsGame, Kind equal to Game, or a non-null Game
    /// spec. For example, Kind null with a Game spec present still gives true. Type and
    /// EffectiveType are not read here.
    /// </summary>
    [JsonIgnore]
    public bool IsArcadeGame => IsGame || Kind == VibeAppKind.Game || Game is not null;

    /// <summary>
    /// Unlike IsArcadeGame, a non-null Launcher spec alone does not count. With Kind null, a
    /// Launcher spec present and IsLauncher false, the result is false.
    /// </summary>
    [JsonIgnore]
    public bool IsAppLauncher => IsLauncher || Kind == VibeAppKind.Launcher;

    /// <summary>
    /// Same rule as IsAppLauncher: only IsCalendarWeatherApp or Kind decide, not whether a
    /// CalendarWeather spec is set.
    /// </summary>
    [JsonIgnore]
    public bool IsCalendarWeather => IsCalendarWeatherApp || Kind == VibeAppKind.CalendarWeather;

    /// <summary>
    /// True from IsSystemTroubleshooterApp or Kind alone. The SystemTroubleshooter spec is not
    /// checked.
    /// </summary>
    [JsonIgnore]
    public bool IsSystemTroubleshooter => IsSystemTroubleshooterApp || Kind == VibeAppKind.SystemTroubleshooter;

    /// <summary>Stored flags that mark an app as one of the built-in hosts, beside <see cref="Kind"/>.</summary>
    public bool IsGame { get; set; }
    public bool IsLauncher { get; set; }
    public bool IsCalendarWeatherApp { get; set; }
    public bool IsSystemTroubleshooterApp { get; set; }

    /// <summary>
    /// True when the app is none of the built-in hosts (game, launcher, calendar weather, system
    /// troubleshooter): everything else is a record workflow.
    /// </summary>
    [JsonIgnore]
    public bool IsRecordWorkflowApp => !IsArcadeGame && !IsAppLauncher && !IsCalendarWeather && !IsSystemTroubleshooter;

    /// <summary>
    /// No RecordWorkflow spec property exists, so IsRecordWorkflowApp and Kind are the only inputs.
    /// </summary>
    [JsonIgnore]
    public bool IsRecordWorkflow => IsRecordWorkflowApp || Kind == VibeAppKind.RecordWorkflow;

    /// <summary>How this App delivers software to Vibe Apps. See <see cref="VibeSurface"/>.</summary>
    public VibeSurface? Surface { get; set; }

    /// <summary>True when this App declares a first-class app API.</summary>
    [JsonIgnore]
    public bool HasSurface => Surface is not null;

    // ── Agents, tools, and additional sections ───────────────────────────────
    public List<VibeAgent>                    Agents           { get; set; } = [];

    /// <summary>Tools this App needs, by name.</summary>
    public List<VibeAgentTool>                Tools            { get; set; } = [];

    /// <summary>
    /// Native function sets this App wants extended. Separate from <see cref="Tools"/>.
    /// </summary>
    public List<VibeFunctionSetting>          FunctionSettings { get; set; } = [];
    /// <summary>
    /// Host actions, human requests and messaging connectors each start as an empty list. A missing
    /// JSON property leaves them empty, but an explicit JSON null would replace them with null.
    /// </summary>
    public List<VibeHostAction>               HostActions      { get; set; } = [];
    public List<VibeHumanRequest>             HumanRequests    { get; set; } = [];
    public List<VibeMessagingConnectorSpec>   MessagingConnectors { get; set; } = [];

    /// <summary>
    /// Site/URL patterns the App is allowed to visit (e.g. "*.weather.com").
    /// </summary>
    public List<string>                       AllowedWebDomains { get; set; }

    // ── Provenance / lifecycle ─────────────────────────────────────────────────
    public VibeProvenance  Provenance { get; set; } = new();
    /// <summary>
    /// CreatedUtc is stamped with the current UTC time at construction. If a stored file lacks this
    /// property, loading it records the load time instead.
    /// </summary>
    public DateTime        CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// UpdatedUtc reads the clock separately from CreatedUtc, so on a new object the two can differ
    /// by a few ticks. Nothing in this class advances it on later changes.
    /// </summary>
    public DateTime        UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Pinned defaults to false.
    /// </summary>
    public bool            Pinned     { get; set; }
}
