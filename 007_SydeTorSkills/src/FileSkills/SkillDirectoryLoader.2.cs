using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;

namespace SydeTor.Skills.FileSkills;

/// <summary>
/// Configuration for the skill directory loader.
/// </summary>
public class SkillDirectoryOptions
{
    /// <summary>
    /// List of directories to scan for file-based skills.
    /// </summary>
    public List<string> SkillDirectories { get; set; } = [];

    /// <summary>
    /// Per-directory origin of the skills found beneath it. Populated by callers that
    /// know where their roots come from (e.g. user vs bundled); directories registered
    /// without an explicit origin are treated as <see cref="SkillSource.Unknown"/>.
    /// </summary>
    public Dictionary<string, SkillSource> DirectorySources { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether to also look for a manifest directly inside each skill directory,
    /// in addition to its direct child directories.
    /// </summary>
    public bool ScanRootDirectories { get; set; } = true;

    /// <summary>
    /// File name to look for in each directory (case-insensitive).
    /// </summary>
    public string ManifestFileName { get; set; } = "SKILL.md";

    /// <summary>
    /// Whether to watch for file changes and reload skills automatically.
    /// </summary>
    public bool WatchForChanges { get; set; } = false;

    /// <summary>
    /// Registers a skills root together with the origin of the skills it yields.
    /// </summary>
    public SkillDirectoryOptions AddDirectory(string directory, SkillSource source)
    {
        SkillDirectories.Add(directory);
        // The indexer overwrites the source for a directory that is already registered.
        // SkillDirectories still gains a second entry, so that root is scanned twice.
        DirectorySources[directory] = source;

        return this;
    }

    /// <summary>
    /// The origin recorded for a root, or <see cref="SkillSource.Unknown"/> when the
    /// root was registered without one.
    /// </summary>
    public SkillSource SourceFor(string directory) =>
        DirectorySources.TryGetValue(directory, out var source) ? source : SkillSource.Unknown;
}

/// <summary>
/// Loads file-based skills from disk (markdown SKILL.md files).
/// </summary>
public class SkillDirectoryLoader : ISkillLoader
{
    // Hard ceiling on how many bundled files are catalogued per skill, so a skill wrapping
    // a large directory cannot flood the registry context.
    private const int MaxResourcesPerSkill = 200;

    private readonly SkillDirectoryOptions _options;
    private readonly ILogger<SkillDirectoryLoader> _logger;
    private readonly List<FileBasedSkill> _loadedSkills = [];
    private readonly object _lock = new();

    public SkillDirectoryLoader(
        SkillDirectoryOptions options,
        ILogger<SkillDirectoryLoader> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FileBasedSkill>> LoadSkillsAsync(CancellationToken ct = default)
    {
        var skills = new List<FileBasedSkill>();

        foreach (var directory in _options.SkillDirectories)
        {
            if (!Directory.Exists(directory))
            {
                _logger.LogDebug(
                    "Skill directory does not exist, skipping: {Directory}",
                    directory);
                continue;
            }

            var directorySkills = await ScanDirectoryAsync(directory, _options.SourceFor(directory), ct);
            skills.AddRange(directorySkills);
        }

        // The previous list is replaced only after every directory has been scanned, so readers
        // under the lock never see a half-filled list.
        lock (_lock)
        {
            _loadedSkills.Clear();
            _loadedSkills.AddRange(skills);
        }

        _logger.LogInformation(
            "Loaded {Count} file-based skills from {DirCount} directories",
            skills.Count,
            _options.SkillDirectories.Count);

        return skills;
    }

    /// <inheritdoc />
    public Task<FileBasedSkill?> LoadSkillAsync(string skillMdPath, CancellationToken ct = default)
        => LoadSkillAsync(skillMdPath, SkillSource.Unknown, ct);

    /// <summary>
    /// Loads a single skill stamping it with the given origin.
    /// </summary>
    public async Task<FileBasedSkill?> LoadSkillAsync(string skillMdPath, SkillSource source, CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(skillMdPath))
            {
                _logger.LogWarning("SKILL.md not found at {Path}", skillMdPath);
                return null;
            }

            var manifest = await SkillManifestParser.ParseFileAsync(skillMdPath, ct);
            // The source is stamped before validation, because adopting the directory name depends
            // on it.
            manifest.Source = source;

            // The directory name is taken from the full path, so a relative path such as
            // "SKILL.md" still yields the folder name that validation compares against.
            var skillDirectory = Path.GetDirectoryName(Path.GetFullPath(skillMdPath));
            var directoryName = string.IsNullOrEmpty(skillDirectory)
                ? null
                : Path.GetFileName(skillDirectory);

            if (!TryApplySpecValidation(manifest, directoryName, skillMdPath))
                return null;

            // Bundled files are only catalogued here; their contents are not read.
            manifest.Resources = DiscoverResources(skillDirectory);

            var skill = new FileBasedSkill(manifest);

            _logger.LogDebug(
                "Loaded file-based skill: {SkillId} ({Name}) from {Path} [{Source}]",
                skill.SkillId,
                skill.Name,
                skillMdPath,
                source);

            return skill;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load skill from {Path}", skillMdPath);
            return null;
        }
    }

    /// <summary>
    /// Judges a loaded manifest against the Agent Skills specification.
    /// Returns false when the skill must not be loaded.
    /// </summary>
    private bool TryApplySpecValidation(SkillManifest manifest, string? directoryName, string skillMdPath)
    {
        var findings = SkillManifestValidator.Validate(manifest, directoryName);

        // A skill whose name does not match its directory is the one defect with an
        // obvious, safe repair. Locally authored skills are adopted (repaired in
        // memory; the file on disk is untouched). Installed packages are never rewritten.
        if (!SkillManifestValidator.IsLoadable(findings) &&
            IsLocallyAuthored(manifest.Source) &&
            !string.IsNullOrWhiteSpace(directoryName))
        {
            // The name is tested on a copy so that a failed attempt leaves the manifest unchanged.
            // The copy carries only the fields the validator needs, not Source or Resources.
            var adopted = CloneWithName(manifest, directoryName!);
            var adoptedFindings = SkillManifestValidator.Validate(adopted, directoryName);
            if (SkillManifestValidator.IsLoadable(adoptedFindings))
            {
                _logger.LogWarning(
                    "Skill at {Path} declares name '{DeclaredName}'; adopting its directory name '{DirectoryName}' " +
                    "to satisfy the Agent Skills specification.",
                    skillMdPath,
                    manifest.Name,
                    directoryName);

                // The rename is applied to the real manifest only after the copy passes
                // validation.
                manifest.Name = directoryName!;
                findings = adoptedFindings;
            }
        }

        foreach (var finding in findings)
        {
            if (finding.Severity == SkillValidationSeverity.Error)
            {
                _logger.LogError(
                    "SKILL.md at {Path} — {Field}: {Message}",
                    skillMdPath,
                    finding.Field,
                    finding.Message);
            }
            else
            {
                _logger.LogWarning(
                    "SKILL.md at {Path} — {Field}: {Message}",
                    skillMdPath,
                    finding.Field,
                    finding.Message);
            }
        }

        if (!SkillManifestValidator.IsLoadable(findings))
        {
            _logger.LogError(
                "Skipping skill at {Path}: it does not satisfy the Agent Skills specification.",
                skillMdPath);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only User and Workspace skills count as locally authored. Unknown, the source used when none
    /// is given, is never repaired.
    /// </summary>
    private static bool IsLocallyAuthored(SkillSource source) =>
        source is SkillSource.User or SkillSource.Workspace;

    private static SkillManifest CloneWithName(SkillManifest manifest, string name) => new()
    {
        Name = name,
        Description = manifest.Description,
        Compatibility = manifest.Compatibility,
        Instructions = manifest.Instructions,
        UnknownKeys = manifest.UnknownKeys,
    };

    /// <summary>
    /// Catalogues the files bundled alongside SKILL.md (references, scripts, assets).
    /// Only relative paths and sizes are recorded; nothing is read here.
    /// </summary>
    private List<SkillResource> DiscoverResources(string? skillDirectory)
    {
        var resources = new List<SkillResource>();
        if (string.IsNullOrEmpty(skillDirectory) || !Directory.Exists(skillDirectory))
            return resources;

        var fullRoot = Path.GetFullPath(skillDirectory);

        try
        {
            foreach (var filePath in Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories))
            {
                // The limit is checked before each file is added, so at most MaxResourcesPerSkill
                // entries are kept. The warning is logged only when at least one more file exists.
                if (resources.Count >= MaxResourcesPerSkill)
                {
                    _logger.LogWarning(
                        "Skill at {Directory} bundles more than {Max} files; the remainder is not listed.",
                        fullRoot,
                        MaxResourcesPerSkill);
                    break;
                }

                var info = new FileInfo(filePath);

                // Never catalogue through a link — a link inside the skill could name a file
                // anywhere on disk, which would then be offered to the model as a resource.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;

                if (!IsInsideRoot(filePath, fullRoot))
                    continue;

                // Separators are normalised to '/' so that the folder prefixes in ClassifyResource
                // and the manifest check match on Windows too.
                var relativePath = Path.GetRelativePath(fullRoot, filePath).Replace('\\', '/');

                // The manifest itself is not a bundled resource.
                if (relativePath.Equals("SKILL.md", StringComparison.OrdinalIgnoreCase))
                    continue;

                resources.Add(new SkillResource(relativePath, ClassifyResource(relativePath), info.Length));
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure keeps the files listed so far instead of failing the whole
            // skill load.
            _logger.LogWarning(ex, "Failed to enumerate bundled files for skill at {Directory}", fullRoot);
        }

        // Resources are sorted by kind, then by case-insensitive path, so the listing does not
        // depend on the order the file system returns.
        return resources
            .OrderBy(r => r.Kind)
            .ThenBy(r => r.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps a bundled file onto the standard layout's top-level folder. Files outside the
    /// conventional folders are kept but left unclassified rather than forced into one.
    /// </summary>
    private static SkillResourceKind ClassifyResource(string relativePath)
    {
        if (relativePath.StartsWith("references/", StringComparison.OrdinalIgnoreCase))
            return SkillResourceKind.Reference;
        if (relativePath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
            return SkillResourceKind.Asset;
        if (relativePath.StartsWith("scripts/", StringComparison.OrdinalIgnoreCase))
            return SkillResourceKind.Script;
        return SkillResourceKind.Other;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FileBasedSkill>> ReloadSkillsAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Reloading file-based skills...");
        return await LoadSkillsAsync(ct);
    }

    private async Task<List<FileBasedSkill>> ScanDirectoryAsync(string directory, SkillSource source, CancellationToken ct)
    {
        var skills = new List<FileBasedSkill>();
        var manifestName = _options.ManifestFileName;
        var rootFullPath = Path.GetFullPath(directory);

        // PHASE 1: Scan the root directory itself.
        // e.g., MyAgent/skills/SKILL.md
        if (_options.ScanRootDirectories)
        {
            var rootSkillManifest = FindManifest(directory, manifestName);
            // ScanRootDirectories defaults to true, so a manifest directly in the root is loaded
            // as a skill in addition to any manifests in child folders.
            if (rootSkillManifest != null && IsInsideRoot(rootSkillManifest, rootFullPath))
            {
                var skill = await LoadSkillAsync(rootSkillManifest, source, ct);
                if (skill is not null) skills.Add(skill);
            }
        }

        // PHASE 2: Scan child directories one level deep.
        // e.g., MyAgent/skills/MySkillName/SKILL.md
        try
        {
            var directories = Directory.GetDirectories(directory);
            foreach (var subDir in directories)
            {
                // Cancellation is checked once per child directory. The OperationCanceledException
                // is rethrown below, so the general catch does not absorb it.
                ct.ThrowIfCancellationRequested();

                // Never follow a symlinked skill directory — a skill could point anywhere on disk.
                if (IsSymlink(subDir))
                {
                    _logger.LogWarning("Refusing to follow symlinked skill directory: {SubDir}", subDir);
                    continue;
                }

                if (!IsInsideRoot(subDir, rootFullPath))
                {
                    _logger.LogWarning("Skill directory resolved outside skills root, skipping: {SubDir}", subDir);
                    continue;
                }

                var manifestFile = FindManifest(subDir, manifestName);

                if (manifestFile != null)
                {
                    if (!IsInsideRoot(manifestFile, rootFullPath))
                    {
                        _logger.LogWarning("SKILL.md resolved outside skills root, skipping: {Manifest}", manifestFile);
                        continue;
                    }

                    var skill = await LoadSkillAsync(manifestFile, source, ct);

                    if (skill is not null) skills.Add(skill);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw; // Respect cancellation
        }
        catch (Exception ex)
        {
            // Any other failure ends the scan of this root but keeps the skills already found in
            // it.
            _logger.LogError(ex, "Error scanning skill directory: {Directory}", directory);
        }

        return skills;
    }

    /// <summary>
    /// Detects whether a directory is a reparse point (symlink / junction / mount point).
    /// </summary>
    private static bool IsSymlink(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (info.LinkTarget is not null) return true; // .NET 6+ link resolution
            return (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // If the directory cannot be inspected, it is treated as a link and not scanned.
            return true; // Fail closed: if we can't inspect it, don't follow it.
        }
    }

    /// <summary>
    /// Returns true when the resolved candidate path lies inside (or equals) the skills root.
    /// </summary>
    private static bool IsInsideRoot(string candidate, string rootFullPath)
    {
        try
        {
            var fullPath = Path.GetFullPath(candidate);
            var rootWithSep = rootFullPath.EndsWith(Path.DirectorySeparatorChar)
                ? rootFullPath
                : rootFullPath + Path.DirectorySeparatorChar;

            // The root is given a trailing separator first so that a sibling such as
            // "skills-extra" does not pass as inside "skills"; the root path itself is accepted
            // through the equality check.
            return fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath, rootFullPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? FindManifest(string directory, string manifestName)
    {
        try
        {
            // Directory.GetFiles only looks one level deep here.
            var files = Directory.GetFiles(directory, "*.md");
            // Only *.md files are listed, and the manifest name is then matched
            // case-insensitively, so "skill.md" is also found.
            return files.FirstOrDefault(f => Path.GetFileName(f).Equals(manifestName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }
}
