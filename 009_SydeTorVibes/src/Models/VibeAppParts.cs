namespace SydeTor.Vibes.Models;

/// <summary>How an app delivers software to Vibe Apps: a first-class app API it declares (see <see cref="VibeAppDefinition.Surface"/>).</summary>
public sealed class VibeSurface
{
}

/// <summary>Where an app came from (see <see cref="VibeAppDefinition.Provenance"/>).</summary>
public sealed class VibeProvenance
{
}

/// <summary>One native function setting an app asks for, e.g. <c>weather.icon_style</c> = <c>simple</c>.</summary>
public sealed class VibeFunctionSetting
{
    /// <summary>The function area the setting belongs to.</summary>
    public string Scope { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string? Value { get; set; }

    /// <summary>The kind of value, e.g. "text", "number" or "bool".</summary>
    public string ValueType { get; set; } = "text";

    public string? Description { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>A portable copy of one app: its definition and, when exported with them, its records.</summary>
public sealed class VibePackage
{
    public VibeAppDefinition App { get; set; } = new();

    public List<VibeRecord> Records { get; set; } = [];
}

/// <summary>A file an objective produced, kept per partition (see <see cref="Continual.IVibeArtifactStore"/>).</summary>
public sealed class VibeArtifact
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public bool Pinned { get; set; }
}
