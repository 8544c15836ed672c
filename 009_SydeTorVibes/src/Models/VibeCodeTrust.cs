namespace SydeTor.Vibes.Models;

/// <summary>
/// Where a persisted script came from.
/// </summary>
public enum VibeCodeTrust
{
    /// <summary>Legacy rows without an explicit trust value are labelled conservatively.</summary>
    Unknown = 0,

    /// <summary>Layer 2 Code or human-authored complete replacement (default for new code).</summary>
    LocallyAuthored = 1,

    /// <summary>Future registry install, agent presets import, etc.</summary>
    Imported = 2,
}
