using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;
using SydeTor.Skills.Packaging;
using System.Text.Json;

namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// Configuration options for file-based skill directory loading.
    /// </summary>
    public class SkillDirectoryOptions
    {
        /// <summary>
        /// Directories to scan for skill definitions.
        /// Each directory should contain subdirectories with SKILL.md files.
        /// </summary>
        public List<string> SkillDirectories { get; set; } = new();

        /// <summary>
        /// The provenance recorded for each entry of <see cref="SkillDirectories"/>, keyed by
        /// the directory as given (compared case-insensitively).
        /// <para>
        /// Anything not recorded here loads as <see cref="SkillSource.Unknown"/>, so the
        /// loader never upgrades a skill's own claim about where it came from.
        /// </para>
        /// </summary>
        public Dictionary<string, SkillSource> DirectorySources { get; } =
            new Dictionary<string, SkillSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers <paramref name="directory"/> as a skill source together with where its
        /// content comes from, so loaded skills record that provenance.
        /// </summary>
        public SkillDirectoryOptions AddDirectory(string directory, SkillSource source)
        {
            SkillDirectories.Add(directory);
            // Adding the same directory twice overwrites its source but appends a second list
            // entry, so it is scanned twice.
            DirectorySources[directory] = source;
            return this;
        }

        /// <summary>The recorded provenance for <paramref name="directory"/>, or Unknown.</summary>
        public SkillSource SourceFor(string directory) =>
            DirectorySources.TryGetValue(directory, out var source) ? source : SkillSource.Unknown;

        /// <summary>
        /// Also look for a SKILL.md placed directly inside each root directory.
        /// </summary>
        public bool ScanRootDirectories { get; set; } = true;

        /// <summary>
        /// The file name (case-insensitive) that marks a skill directory.
        /// </summary>
        public string ManifestFileName { get; set; } = "SKILL.md";

        /// <summary>
        /// Whether to watch for file changes and reload skills.
        /// </summary>
        public bool WatchForChanges { get; set; } = false;

        /// <summary>
        /// The publisher's public key (SPKI PEM) that signed skills are verified against.
        /// When left empty, the built-in publisher key is used.
        /// </summary>
        public string? PublisherPublicKeyPem { get; set; }
    }

    /// <summary>
    /// Discovers and loads skills from directories containing agentskills.io SKILL.md manifests.
    ///
    /// Expected directory structure:
    /// <code>
    /// skills/
    /// ├── algorithm-art/
    /// │   ├── SKILL.md          ← manifest: YAML frontmatter + markdown instructions
    /// │   └── templates/        ← optional resources
    /// ├── mcp-builder/
    /// │   ├── SKILL.md
    /// │   └── reference/
    /// └── web-artifacts-builder/
    ///     └── SKILL.md
    /// </code>
    /// </summary>
    public class SkillDirectoryLoader : ISkillLoader
    {
        private readonly SkillDirectoryOptions _options;
        private readonly ILogger<SkillDirectoryLoader> _logger;
        private readonly List<FileBasedSkill> _loadedSkills = new();
        private readonly object _lock = new();
        // Enough for pages of reference/docs/templates/scripts; stops a pathological
        // skill directory from making discovery enumerate an unbounded tree.
        private const int MaxResourcesPerSkill = 200;

        public SkillDirectoryLoader(SkillDirectoryOptions options, ILogger<SkillDirectoryLoader> logger)
        {
            _options = options;
            _logger = logger;
        }

        public async Task<IReadOnlyList<FileBasedSkill>> LoadSkillsAsync(CancellationToken ct = default)
        {
            var skills = new List<FileBasedSkill>();

            foreach (var dir in _options.SkillDirectories)
            {
                // A missing directory is skipped at debug level, but it is still counted in the
                // directory total logged below.
                if (!Directory.Exists(dir))
                {
                    _logger.LogDebug("Skill directory does not exist, skipping: {Directory}", dir);
                    continue;
                }

                // Provenance is looked up by the directory string as listed. A differently spelled
                // path to the same folder, such as one with a trailing separator, gets Unknown.
                var loaded = await ScanDirectoryAsync(dir, _options.SourceFor(dir), ct);
                skills.AddRange(loaded);
            }

            // The previous set is replaced only after every directory has been scanned, never
            // partway through.
            lock (_lock)
            {
                _loadedSkills.Clear();
                _loadedSkills.AddRange(skills);
            }

            _logger.LogInformation("Loaded {Count} file-based skills from {DirCount} directories",
                skills.Count, _options.SkillDirectories.Count);

            return skills;
        }

        public Task<FileBasedSkill?> LoadSkillAsync(string skillMdPath, CancellationToken ct = default)
            => LoadSkillAsync(skillMdPath, SkillSource.Unknown, ct);

        public async Task<FileBasedSkill?> LoadSkillAsync(
            string skillMdPath, SkillSource source, CancellationToken ct = default)
        {
            try
            {
                if (!File.Exists(skillMdPath))
                {
                    _logger.LogWarning("SKILL.md not found at {Path}", skillMdPath);
                    return null;
                }

                // Never trust a link as a manifest: refuse it rather than following it.
                // (This complements the per-directory symlink guard in ScanDirectoryAsync,
                // which doesn't cover a SKILL.md planted as a direct file symlink or via a
                // LoadSkillAsync caller that handed us this path directly.)
                if (IsReparsePoint(skillMdPath))
                {
                    _logger.LogWarning("Refusing to read SKILL.md that is a link/reparse point: {Path}", skillMdPath);
                    return null;
                }

                var manifest = await SkillManifestParser.ParseFileAsync(skillMdPath, ct);
                // Source must be set before validation, because IsLocallyAuthored reads
                // manifest.Source to decide whether the directory name may be adopted.
                manifest.Source = source;
                // Resolving to a full path first means a bare "SKILL.md" still yields its
                // containing directory rather than an empty string.
                var skillDirectory = Path.GetDirectoryName(Path.GetFullPath(skillMdPath));
                var directoryName = string.IsNullOrEmpty(skillDirectory)
                    ? null
                    : Path.GetFileName(skillDirectory);

                // Enforce the open standard instead of trusting whatever these files contain.
                if (!TryApplySpecValidation(manifest, directoryName, skillMdPath))
                    return null;

                // A skill that ships a publisher signature is held to it; a directory with
                // no signature loads unverified.
                if (!TryVerifyPublisherSignature(manifest, skillDirectory, skillMdPath))
                    return null;

                // Record the files the skill carries on disk.
                manifest.Resources = DiscoverResources(skillDirectory);

                // Reaching here means validation and any signature check passed. Resources are
                // listed last, so a rejected skill never has its tree walked.
                var skill = new FileBasedSkill(manifest);

                _logger.LogDebug("Loaded file-based skill: {SkillId} ({Name}) from {Path} [{Source}]",
                    skill.SkillId, skill.Name, skillMdPath, source);

                return skill;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any exception becomes null so that one bad skill does not stop the scan of its
                // siblings.
                _logger.LogError(ex, "Failed to load skill from {Path}", skillMdPath);
                return null;
            }
        }

        /// <summary>
        /// Validates <paramref name="manifest"/> against the Agent Skills specification and
        /// reports every conformance problem.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="false"/> when the skill must not be loaded at all.
        ///
        /// A built-in or authored skill may adopt its directory name when its declared name
        /// makes it fail validation and the directory name would make it pass. The adoption
        /// is reported, never silent; any other skill whose name does not satisfy the
        /// specification is rejected.
        /// </remarks>
        private bool TryApplySpecValidation(
            SkillManifest manifest, string? directoryName, string skillMdPath)
        {
            var findings = SkillManifestValidator.Validate(manifest, directoryName);

            // The adoption is applied only when it actually makes the manifest loadable;
            // otherwise the original findings are reported.
            if (!SkillManifestValidator.IsLoadable(findings)
                && IsLocallyAuthored(manifest.Source)
                && !string.IsNullOrWhiteSpace(directoryName))
            {
                // Validates a copy so the manifest keeps its declared name unless the directory
                // name actually loads. For example, "My Skill" in folder my-skill is renamed only
                // if my-skill passes.
                var adopted = CloneWithName(manifest, directoryName);
                var adoptedFindings = SkillManifestValidator.Validate(adopted, directoryName);
                if (SkillManifestValidator.IsLoadable(adoptedFindings))
                {
                    _logger.LogWarning(
                        "Skill at {Path} declares name '{DeclaredName}'; adopting its directory name " +
                        "'{DirectoryName}' to satisfy the Agent Skills specification.",
                        skillMdPath, manifest.Name, directoryName);
                    // Only now is the real manifest renamed, after the copy has proved loadable.
                    manifest.Name = directoryName;
                    findings = adoptedFindings;
                }
            }

            // Findings are logged even for a skill that loads, so warnings still surface.
            foreach (var finding in findings)
            {
                if (finding.Severity == SkillValidationSeverity.Error)
                    _logger.LogError("SKILL.md at {Path} — {Field}: {Message}",
                        skillMdPath, finding.Field, finding.Message);
                else
                    _logger.LogWarning("SKILL.md at {Path} — {Field}: {Message}",
                        skillMdPath, finding.Field, finding.Message);
            }

            if (!SkillManifestValidator.IsLoadable(findings))
            {
                _logger.LogError(
                    "Skipping skill at {Path}: it does not satisfy the Agent Skills specification.", skillMdPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only BuiltIn and Authored skills may adopt their directory name. Every other source must
        /// declare a valid name itself.
        /// </summary>
        private static bool IsLocallyAuthored(SkillSource source) =>
            source is SkillSource.BuiltIn or SkillSource.Authored;

        /// <summary>
        /// Verifies <paramref name="manifest"/> against a publisher signature when its directory
        /// carries one, so only what a publisher actually signed is marked verified.
        /// A directory with no signature is reported unverified rather than rejected.
        /// </summary>
        private bool TryVerifyPublisherSignature(SkillManifest manifest, string? skillDirectory, string skillMdPath)
        {
            // Never vouch for a manifest we did not actually verify, even if one was supplied.
            manifest.VerifiedPublisher = false;

            // With no directory there is nowhere to look for a signature, so the skill loads
            // unverified.
            if (string.IsNullOrEmpty(skillDirectory)) return true;

            // The signature file must sit beside the manifest under exactly this name.
            var signaturePath = Path.Combine(skillDirectory, "SIGNATURE.json");
            if (!File.Exists(signaturePath)) return true; // unverified, not failed

            SkillPackageSignatureFile? record;
            try
            {
                // Follow the same guard LoadSkillAsync applies to the manifest: a signature
                // file planted as a link is refused.
                if (new FileInfo(signaturePath).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    _logger.LogError(
                        "Refusing skill at {Path}: its SIGNATURE.json is a link/reparse point.",
                        skillMdPath);
                    return false;
                }

                record = JsonSerializer.Deserialize<SkillPackageSignatureFile>(
                    File.ReadAllText(signaturePath));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Refusing skill at {Path}: its SIGNATURE.json could not be read.",
                    skillMdPath);
                return false;
            }

            // A signature file that is present but empty or unparsable is refused. Only a missing
            // file means unsigned.
            if (record == null || string.IsNullOrWhiteSpace(record.Signature))
            {
                _logger.LogError("Refusing skill at {Path}: its SIGNATURE.json carries no signature.",
                    skillMdPath);
                return false;
            }

            // Exactly one key is tried: the configured one, or the built-in one when the option is
            // blank.
            var publicKeyPem = string.IsNullOrWhiteSpace(_options.PublisherPublicKeyPem)
                ? "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\n2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\n-----END PUBLIC KEY-----"
                : _options.PublisherPublicKeyPem!;

            // Verified under the name the signature record declares, falling back to the
            // manifest's own name.
            var expectedName = string.IsNullOrWhiteSpace(record.Name) ? manifest.Name : record.Name;

            // Uses the record's name when it has one, so a directory name adopted during
            // validation does not change what is checked. Otherwise the manifest name, adopted or
            // not, is used.
            if (!SkillPackageSigning.Verify(skillDirectory, expectedName, record.Signature, publicKeyPem))
            {
                _logger.LogError(
                    "Refusing skill at {Path}: it carries a publisher signature that does not match its " +
                    "contents. The package was modified after it was signed, or the signature is forged.",
                    skillMdPath);
                return false;
            }

            // Set only after Verify succeeds, so every earlier return leaves the skill unverified.
            manifest.VerifiedPublisher = true;
            _logger.LogDebug("Skill at {Path} verified against publisher {Publisher}.",
                skillMdPath, record.Publisher);
            return true;
        }

        /// <summary>
        /// True when <paramref name="filePath"/> is a link or reparse point, or cannot be
        /// inspected. Mirrors the symlink guard applied to skill directories during scanning,
        /// but for the manifest file itself.
        /// </summary>
        private static bool IsReparsePoint(string filePath)
        {
            try
            {
                var info = new FileInfo(filePath);
                // LinkTarget covers symbolic links. The attribute test also covers other reparse
                // points.
                if (info.LinkTarget != null) return true;
                return (info.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                return true; // unreadable attributes are treated as untrusted
            }
        }

        /// <summary>A copy of <paramref name="manifest"/> carrying a different name.</summary>
        private static SkillManifest CloneWithName(SkillManifest manifest, string name) => new()
        {
            Name = name,
            Description = manifest.Description,
            Compatibility = manifest.Compatibility,
            Instructions = manifest.Instructions,
            UnknownKeys = manifest.UnknownKeys,
            Diagnostics = manifest.Diagnostics,
        };

        /// <summary>
        /// Lists the files a skill ships alongside SKILL.md — the reference, asset and script
        /// material a host can only surface as a name and read some other way.
        /// Walks the whole tree (skills nest reference/docs/..., templates/server/...), uses
        /// FileInfo.LinkTarget so a symlink leading outside the skill directory is skipped,
        /// and caps the count so a pathological directory can't run away.
        /// </summary>
        private List<SkillResource> DiscoverResources(string? skillDirectory)
        {
            var resources = new List<SkillResource>();
            if (string.IsNullOrEmpty(skillDirectory) || !Directory.Exists(skillDirectory))
                return resources;

            var root = Path.GetFullPath(skillDirectory);

            try
            {
                // Depth-first walk with an explicit stack. Once capped is set, it stops both the
                // inner loop and any further pops.
                var pending = new Stack<DirectoryInfo>();
                pending.Push(new DirectoryInfo(root));
                var capped = false;

                while (pending.Count > 0 && !capped)
                {
                    foreach (var entry in pending.Pop().EnumerateFileSystemInfos())
                    {
                        // Never descend into or list anything that resolves somewhere else.
                        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)
                            || entry.LinkTarget != null)
                            continue;

                        // Directories are pushed only after the link check above, so linked
                        // subtrees are never walked.
                        if (entry is DirectoryInfo dir)
                        {
                            pending.Push(dir);
                            continue;
                        }

                        if (entry is not FileInfo file || !IsInsideRoot(file.FullName, root))
                            continue;

                        // Separators are normalised to '/', so templates\server\index.js becomes
                        // templates/server/index.js and the prefix checks in ClassifyResource
                        // match on Windows too.
                        var relative = Path.GetRelativePath(root, file.FullName)
                            .Replace('\\', '/');

                        // Only the top-level manifest is excluded. A nested one such as
                        // templates/SKILL.md is listed as a resource.
                        if (relative.Equals("SKILL.md",
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Checked before adding, so at most 200 resources are kept, and the 201st
                        // file triggers the warning.
                        if (resources.Count >= MaxResourcesPerSkill)
                        {
                            _logger.LogWarning(
                                "Skill at {Directory} bundles more than {Max} files; the remainder is not listed.",
                                root, MaxResourcesPerSkill);
                            capped = true;
                            break;
                        }

                        resources.Add(new SkillResource(
                            relative, ClassifyResource(relative), file.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through keeps what was already collected instead of failing
                // the load.
                _logger.LogWarning(ex, "Failed to enumerate bundled files for skill at {Directory}", root);
            }

            // Sorted by kind, then path, so the result does not depend on the file system's
            // enumeration order.
            return resources
                .OrderBy(r => r.Kind)
                .ThenBy(r => r.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static SkillResourceKind ClassifyResource(string relativePath)
        {
            // Prefixes match only at the top of the skill, so references/a.md is a Reference but
            // docs/references/a.md is Other.
            if (relativePath.StartsWith("references/", StringComparison.OrdinalIgnoreCase))
                return SkillResourceKind.Reference;
            if (relativePath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
                return SkillResourceKind.Asset;
            if (relativePath.StartsWith("scripts/", StringComparison.OrdinalIgnoreCase))
                return SkillResourceKind.Script;

            return SkillResourceKind.Other;
        }

        public async Task<IReadOnlyList<FileBasedSkill>> ReloadSkillsAsync(CancellationToken ct = default)
        {
            _logger.LogInformation("Reloading file-based skills...");
            return await LoadSkillsAsync(ct);
        }

        /// <summary>
        /// Scans a directory for skill directories, each containing a SKILL.md manifest.
        /// Also detects a SKILL.md placed directly in the scanned root itself.
        /// </summary>
        private async Task<List<FileBasedSkill>> ScanDirectoryAsync(string directory, SkillSource source, CancellationToken ct)
        {
            var skills = new List<FileBasedSkill>();
            var manifestName = _options.ManifestFileName;
            var rootFullPath = Path.GetFullPath(directory);

            // Check for a SKILL.md directly in the scanned root itself (flat layout).
            if (_options.ScanRootDirectories)
            {
                // The root manifest is not subject to the directory link check, but LoadSkillAsync
                // still refuses it if the file itself is a link.
                var rootManifest = FindManifest(directory, manifestName);
                if (rootManifest != null)
                {
                    // Defence in depth: a manifest whose resolved path escapes the root
                    // must never be trusted.
                    if (IsInsideRoot(rootManifest, rootFullPath))
                    {
                        var skill = await LoadSkillAsync(rootManifest, source, ct);
                        if (skill != null) skills.Add(skill);
                    }
                }
            }

            try
            {
                foreach (var subDir in Directory.GetDirectories(directory))
                {
                    // Cancellation is checked per subdirectory and rethrown below. Other errors
                    // end this root's scan but keep the skills already loaded.
                    ct.ThrowIfCancellationRequested();

                    if (IsSymlink(subDir))
                    {
                        _logger.LogWarning("Refusing to follow symlinked skill directory: {SubDir}", subDir);
                        continue;
                    }

                    if (!IsInsideRoot(subDir, rootFullPath))
                    {
                        _logger.LogWarning(
                            "Skill directory resolved outside skills root, skipping: {SubDir}", subDir);
                        continue;
                    }

                    var manifestPath = FindManifest(subDir, manifestName);
                    if (manifestPath == null) continue;

                    if (!IsInsideRoot(manifestPath, rootFullPath))
                    {
                        _logger.LogWarning(
                            "SKILL.md resolved outside skills root, skipping: {Manifest}", manifestPath);
                        continue;
                    }

                    var loaded = await LoadSkillAsync(manifestPath, source, ct);
                    if (loaded != null) skills.Add(loaded);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error scanning skill directory: {Directory}", directory);
            }

            return skills;
        }

        private static bool IsSymlink(string path)
        {
            try
            {
                var info = new DirectoryInfo(path);
                if (info.LinkTarget != null) return true;
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                return false;
            }
            catch
            {
                return true; // unreadable metadata is treated as untrusted
            }
        }

        /// <summary>
        /// True when <paramref name="candidate"/> resolves to a path inside
        /// <paramref name="rootFullPath"/> after normalization — prevents '..' segments
        /// from escaping the skills root.
        /// </summary>
        private static bool IsInsideRoot(string candidate, string rootFullPath)
        {
            try
            {
                var resolved = Path.GetFullPath(candidate);
                // The trailing separator keeps a sibling such as /skills-extra from counting as
                // inside the root /skills.
                var rootWithSep = rootFullPath.EndsWith(Path.DirectorySeparatorChar)
                    ? rootFullPath
                    : rootFullPath + Path.DirectorySeparatorChar;
                return resolved.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(resolved, rootFullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that cannot be resolved counts as outside the root.
                return false;
            }
        }

        /// <summary>
        /// Finds the manifest file in a directory (case-insensitive match on the manifest file name).
        /// </summary>
        private static string? FindManifest(string directory, string manifestName)
        {
            try
            {
                // Only *.md files are listed. The first whose name matches ignoring case wins, so
                // SKILL.md and skill.md both qualify, and which one is taken when both exist
                // depends on enumeration order.
                return Directory.GetFiles(directory, "*.md")
                    .FirstOrDefault(f => Path.GetFileName(f)
                        .Equals(manifestName, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }
    }
}
