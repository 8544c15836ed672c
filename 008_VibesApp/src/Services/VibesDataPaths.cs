namespace Vibes.App.Services;

/// <summary>
/// Canonical paths under the app's data root, so the on-disk layout lives
/// in exactly one place.
/// </summary>
public sealed class VibesDataPaths
{
    /// <param name="rootDirectory">
    /// Absolute path to the directory every path is based on.
    /// </param>
    public VibesDataPaths(string rootDirectory)
    {
        // The root is kept as given; every path below is combined onto it, except the built-in
        // skills folder.
        RootDirectory = rootDirectory;
        // Creating the root up front lets callers treat every accessor under
        // it as immediately-readable/writable without first guarding with
        // Directory.Exists.
        Directory.CreateDirectory(RootDirectory);
    }

    public string RootDirectory { get; }

    /// <summary>
    /// All files sit flat in the root, e.g. a root of /data gives /data/vibes.db.
    /// </summary>
    public string DatabasePath => Path.Combine(RootDirectory, "vibes.db");

    /// <summary>
    /// Services database, kept next to vibes.db so the on-disk layout stays
    /// uniform.
    /// </summary>
    public string ServicesDbPath => Path.Combine(RootDirectory, "services.db");

    public string SettingsPath => Path.Combine(RootDirectory, "llm-settings.json");

    public string UsagePath => Path.Combine(RootDirectory, "llm-usage.json");

    public string RoutingAuditPath => Path.Combine(RootDirectory, "llm-routing-audit.json");

    public string RoutingPolicyPath => Path.Combine(RootDirectory, "llm-routing-policy.json");

    public string LogPath => Path.Combine(RootDirectory, "vibes-debug.log");

    /// <summary>
    /// Bundled skills the host ships inside its package.
    /// </summary>
    public string BuiltInSkillsDirectory
        => Path.Combine(AppContext.BaseDirectory, "Skills", "BuiltIn");

    /// <summary>
    /// User skills, one subfolder per skill.
    /// </summary>
    public string UserSkillsRoot => Path.Combine(RootDirectory, "skills");

    /// <summary>
    /// Marker file recording that starter Vibes have been seeded. Deleting
    /// this file lets the seed run again.
    /// </summary>
    private string SamplesFlagPath => Path.Combine(RootDirectory, ".samples-seeded");

    /// <summary>
    /// Only the marker's existence matters; its timestamp content is never read here.
    /// </summary>
    public bool HasSeededSamples => File.Exists(SamplesFlagPath);

    public void MarkSamplesSeeded()
    {
        // A write failure leaves no marker, so HasSeededSamples stays false and seeding can run
        // again next launch.
        try { File.WriteAllText(SamplesFlagPath, DateTime.UtcNow.ToString("o")); }
        catch { /* swallow — accept risk of reseeding on next launch */ }
    }
}
