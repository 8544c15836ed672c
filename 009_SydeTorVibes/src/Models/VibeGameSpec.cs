/*
 * Settings objects for four kinds of generated app: a maze game, an app launcher, a calendar
 * weather view and a system troubleshooter. Every property starts with a default, so an empty or
 * partial spec still gives usable values, and nothing here checks those values.
 */
namespace SydeTor.Vibes.Models;

public sealed class VibeGameSpec
{
    public string Kind { get; set; } = "maze-chase";

    public string Title { get; set; } = "Neon Maze Chase";

    public string Theme { get; set; } =
        "Clear the maze while dodging roaming enemies.";

    public int Lives { get; set; } = 3;

    public double EnemySpeed { get; set; } = 1.0;

    public double EnemyAggression { get; set; } = 1.0;

    public bool EnemiesRoamWholeMaze { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> Map { get; set; } = [];

    /// <summary>
    /// Colors are hex RGB strings, and these defaults apply when a spec leaves them unset.
    /// </summary>
    public string PlayerColor { get; set; } = "#facc15";

    public string WallColor { get; set; } = "#22d3ee";

    public string PelletColor { get; set; } = "#f8fafc";

    public string PowerColor { get; set; } = "#fb7185";

    public string EnemyColor { get; set; } = "#a78bfa";

    public string BackgroundColor { get; set; } = "#09090f";
}

public sealed class VibeAppLauncherSpec
{
    public string Title { get; set; } = "Installed Apps";

    public string Description { get; set; } =
        "Browse, sort, search, and launch installed desktop apps.";

    public bool AllowLaunch { get; set; } = true;
}

public sealed class VibeCalendarWeatherSpec
{
    public string Title { get; set; } = "Calendar Weather";

    public string Description { get; set; } =
        "Forecast weather for the places on your upcoming SwarmMarshal calendar.";

    public int Days { get; set; } = 14;

    public bool IncludeDaysWithoutEvents { get; set; }

    public string CalendarSource { get; set; } = "SwarmMarshal";

    /// <summary>
    /// Nullable with no default, unlike the other text settings here.
    /// </summary>
    public string? DefaultLocation { get; set; }

    public bool ShowHourly { get; set; }

    public string WeatherGraphicStyle { get; set; } = "simple";

    public bool ShowHourlyGraphics { get; set; }
}

public sealed class VibeSystemTroubleshooterSpec
{
    public string Title { get; set; } = "System Troubleshooter";

    public string Description { get; set; } =
        "Ask questions, attach screenshots, inspect local diagnostics, and get suggested fixes.";

    /// <summary>
    /// Each capability flag below defaults to true, so a spec turns one off only by setting it
    /// false explicitly.
    /// </summary>
    public bool AllowDiagnostics { get; set; } = true;

    public bool AllowScreenshots { get; set; } = true;

    public bool AllowProcessInspection { get; set; } = true;

    public bool AllowNetworkInspection { get; set; } = true;

    public bool AllowSuggestedFixes { get; set; } = true;
}
