/*
 * Defines plain mutable settings objects for a game, an app launcher, a system troubleshooter and
 * a workflow, with no behavior of their own. Every property starts with a default, so an instance
 * built with no values set is already complete.
 */
using SydeTor.Abstractions;

namespace SydeTor.Vibes.Builder;

public sealed class VibeGameBlueprint
{
    public string Kind { get; set; } = "maze-chase";
    public string Title { get; set; } = "Neon Maze Chase";
    public string Theme { get; set; } = "Clear every pellet while dodging roaming enemies.";
    public int Lives { get; set; } = 3;
    /// <summary>
    /// Both multipliers start at 1.0, and nothing here checks their range or sign.
    /// </summary>
    public double EnemySpeed { get; set; } = 1.0d;
    public double EnemyAggression { get; set; } = 1.0d;
    /// <summary>
    /// Defaults to false, as no initializer is given.
    /// </summary>
    public bool EnemiesRoamWholeMaze { get; set; }
    /// <summary>
    /// Starts empty, so a new blueprint has no layout until rows are added.
    /// </summary>
    public List<string> Map { get; set; } = new();
    /// <summary>
    /// Colors are stored as hex strings and are not validated here.
    /// </summary>
    public string PlayerColor { get; set; } = "#facc15";
    public string WallColor { get; set; } = "#22d3ee";
    public string PelletColor { get; set; } = "#f8fafc";
    public string PowerColor { get; set; } = "#fb7185";
    public string EnemyColor { get; set; } = "#a78bfa";
    public string BackgroundColor { get; set; } = "#09090f";
}

public sealed class VibeAppLauncherBlueprint
{
    public string Title { get; set; } = "Installed Apps";
    public string Description { get; set; } = "Browse, sort, search, and launch installed desktop apps.";
    public bool AllowLaunch { get; set; } = true;
}

public sealed class VibeSystemTroubleshooterBlueprint
{
    public string Title { get; set; } = "System Troubleshooter";
    public string Description { get; set; } = "Ask questions, attach screenshots, inspect local diagnostics, and get suggested fixes.";
    /// <summary>
    /// All five capability flags default to true, so each feature stays on unless it is turned off.
    /// </summary>
    public bool AllowDiagnostics { get; set; } = true;
    public bool AllowScreenshots { get; set; } = true;
    public bool AllowProcessInspection { get; set; } = true;
    public bool AllowNetworkInspection { get; set; } = true;
    public bool AllowSuggestedFixes { get; set; } = true;
}

public sealed class VibeWorkflowBlueprint
{
    /// <summary>
    /// Both lists start empty rather than null, though the public setters can still replace them
    /// with null.
    /// </summary>
    public List<VibeWorkflowStateBlueprint> States { get; set; } = new();
    public List<VibeWorkflowGuardBlueprint> Guards { get; set; } = new();
}
