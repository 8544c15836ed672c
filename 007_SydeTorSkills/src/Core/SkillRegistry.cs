using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Core;

/// <summary>
/// Central registry for skill discovery + lookup. SDK adopters use
/// this to enumerate / search registered skills; the daemon's
/// SkillsService adds file-based discovery on top.
/// </summary>
public class SkillRegistry : ISkillRegistry
{
    /// <summary>
    /// Only AutoEnableSkills, AlwaysEnabledSkills and AlwaysDisabledSkills are read here; the two
    /// lists are matched case-insensitively, like the dictionary keys.
    /// </summary>
    private readonly SkillRegistryConfiguration _configuration;
    private readonly ISkillSecurityPolicy _securityPolicy;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SkillRegistry> _logger;

    /// <summary>
    /// All three dictionaries ignore case, so "GitHub" and "github" are one skill, one enabled flag
    /// and one signature.
    /// </summary>
    private readonly ConcurrentDictionary<string, ISkill> _skills = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _enabledState = new(StringComparer.OrdinalIgnoreCase);

    // Track each skill's content fingerprint across re-registration.
    // A changed signature (version bump OR TrustLevel swap OR same version but
    // permissions/body content edited) forces the re-registered skill into
    // "disabled pending consent" so a compromised bundle or a user who
    // hand-edits a skill file between daemon restarts can't silently inherit
    // the prior skill's enabled state.
    private readonly ConcurrentDictionary<string, string> _skillSignatures = new(StringComparer.OrdinalIgnoreCase);

    public SkillRegistry(
        SkillRegistryConfiguration configuration,
        ISkillSecurityPolicy securityPolicy,
        IServiceProvider serviceProvider,
        ILogger<SkillRegistry> logger)
    {
        _configuration = configuration;
        _securityPolicy = securityPolicy;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: initialize, check availability, refuse displacement, then compare signatures
    /// before overwriting them. An unavailable or refused skill leaves any prior entry and its
    /// state untouched.
    /// </summary>
    public async Task RegisterAsync(ISkill skill, CancellationToken ct = default)
    {
        try
        {
            // Initialize the skill
            await skill.InitializeAsync(_serviceProvider);

            // Check if available
            if (!await skill.IsAvailableAsync(ct))
            {
                _logger.LogWarning("Skill {SkillId} is not available, skipping registration", skill.SkillId);
                return;
            }

            // Computed before the maps are written so the prior signature can still be read for
            // comparison.
            var signature = ComputeSignature(skill);
            var alreadyRegistered = _skills.TryGetValue(skill.SkillId, out var prior);

            // Silent-displacement guard. Two DIFFERENT skills can't share an id — the second
            // registration would overwrite `_skills[id]` while the executor
            // continues to forward calls based on the FIRST registration's
            // manifest, producing zero-visibility capability takeover. Refuse
            // at the registry boundary so attempts to displace fail loudly at
            // load time. This is the coarse counterpart to the finer-grained
            // content-aware reconsent triggers below.
            if (alreadyRegistered && IsDisplacement(prior!, skill, out var priorPath, out var incomingPath))
            {
                _logger.LogError(
                    "Refusing to register skill {SkillId} from {IncomingPath}: id already held by {PriorPath}. Rename the incoming skill — a skill may not take over another's identity.",
                    skill.SkillId, incomingPath, priorPath);
                return;
            }

            // A skill registered for the first time has no prior signature, so contentChanged is
            // false and the initial-state rules apply.
            var priorSignature = _skillSignatures.TryGetValue(skill.SkillId, out var stored) ? stored : null;
            var contentChanged = alreadyRegistered && priorSignature != null && priorSignature != signature;
            // True only when the new set has a permission the prior set lacks; dropping
            // permissions never triggers this branch. Contains relies on SkillPermission equality.
            var permissionsExplicitlyGranted = alreadyRegistered && prior != null && skill.RequiredPermissions
                .Any(p => !prior.RequiredPermissions.Contains(p));
            // Write and every level ordered above it count as elevated.
            var hasElevatedPermission = skill.RequiredPermissions.Any(p => p.Level >= PermissionLevel.Write);

            // The skill and signature are stored before the enabled state is decided, so a reader
            // in between can briefly see the new skill with the prior flag.
            _skills[skill.SkillId] = skill;
            _skillSignatures[skill.SkillId] = signature;

            // Any re-registration must not silently inherit
            // the prior skill's enabled state, because a user who consented to
            // a permission set X may install a differently-worded skill
            // claiming the same ID with permission set Y. Decide:
            bool enabled;
            if (permissionsExplicitlyGranted)
            {
                // Added permissions between registrations → always reconsent.
                _logger.LogWarning(
                    "Skill {SkillId} added a required permission on re-register; forcing disabled until the user re-consents",
                    skill.SkillId);
                enabled = false;
            }
            else if (contentChanged && hasElevatedPermission)
            {
                // Content fingerprint changed AND the skill holds an elevated
                // permission — this is the prior-consent-lost-meaning case.
                // Re-consent required.
                _logger.LogWarning(
                    "Skill {SkillId} content changed on re-register and holds an elevated permission; forcing disabled until the user re-consents",
                    skill.SkillId);
                enabled = false;
            }
            else if (contentChanged && alreadyRegistered
                     && _enabledState.TryGetValue(skill.SkillId, out var wasEnabled))
            {
                // Content changed but the skill holds NO elevated permissions
                // (ReadOnly*, System, etc.) — behaviour-preserving restart case.
                // Keep the user's prior enabled choice; the signature check
                // still prevents silent permission inheritance on elevated
                // skills above.
                _logger.LogInformation(
                    "Skill {SkillId} content changed on re-register with no permission growth; preserving prior enabled state ({Enabled})",
                    skill.SkillId, wasEnabled);
                // Only reached when no permission was added and the skill holds nothing at Write
                // or above.
                enabled = wasEnabled;
            }
            else if (alreadyRegistered && _enabledState.TryGetValue(skill.SkillId, out var existingState))
            {
                enabled = existingState;
            }
            else
            {
                // Also reached on re-registration when no enabled state was ever recorded.
                enabled = DetermineInitialEnabledState(skill);
            }
            // This stored flag is still overridden by the always-enabled and always-disabled lists
            // in IsEnabled.
            _enabledState[skill.SkillId] = enabled;

            _logger.LogInformation("Registered skill {SkillId} ({Name}) - TrustLevel: {TrustLevel}, Enabled: {Enabled}",
                skill.SkillId, skill.Name, skill.TrustLevel, enabled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register skill {SkillId}", skill.SkillId);
            // Rethrown after logging; DiscoverSkillsAsync catches it per type, so one failing
            // skill does not stop the scan.
            throw;
        }
    }

    // A registration is a displacement when one skill carries a source path
    // and a DIFFERENT skill carries a different source path under the same
    // id. Built-in-skill paths (e.g. "compiled") compare as equal — that's
    // the expected restart re-register case.
    private static bool IsDisplacement(ISkill prior, ISkill incoming,
        out string priorPath, out string incomingPath)
    {
        priorPath = "";
        incomingPath = "";
        // Only two file-based skills can displace each other; any other pairing, or an empty path
        // on either side, is treated as a normal re-registration.
        if (prior is not SydeTor.Skills.FileSkills.FileBasedSkill p
            || incoming is not SydeTor.Skills.FileSkills.FileBasedSkill i)
            return false;
        priorPath = p.Manifest.SourcePath;
        incomingPath = i.Manifest.SourcePath;
        if (string.IsNullOrEmpty(priorPath) || string.IsNullOrEmpty(incomingPath))
            return false;
        return !string.Equals(priorPath, incomingPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fields are joined with '|' and permission ids are sorted case-insensitively, so reordering
    /// permissions gives the same hash while a change to version, trust level, description, any id
    /// or the file body gives a new one. Name and keywords are not part of it.
    /// </summary>
    private static string ComputeSignature(ISkill skill)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(skill.Version).Append('|');
        sb.Append(skill.TrustLevel).Append('|');
        sb.Append(skill.Description).Append('|');
        foreach (var p in skill.RequiredPermissions.Select(p => p.PermissionId).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            sb.Append(p).Append(',');
        // Include the skill content body if this is a FileBasedSkill, so an
        // unannounced SKILL.md edit invalidates the enabled state too.
        if (skill is SydeTor.Skills.FileSkills.FileBasedSkill fbs)
            sb.Append('|').Append(fbs.Instructions);
        var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // SHA-256 as uppercase hex, always 64 characters.
        return Convert.ToHexString(hash);
    }

    public Task UnregisterAsync(string skillId, CancellationToken ct = default)
    {
        // Removing an unknown id does nothing and is not logged.
        if (_skills.TryRemove(skillId, out _))
        {
            _enabledState.TryRemove(skillId, out _);
            _skillSignatures.TryRemove(skillId, out _);
            _logger.LogInformation("Unregistered skill {SkillId}", skillId);
        }
        return Task.CompletedTask;
    }

    public ISkill? GetSkill(string skillId)
    {
        return _skills.TryGetValue(skillId, out var skill) ? skill : null;
    }

    public IReadOnlyList<ISkill> GetAllSkills()
    {
        // Returns a snapshot copy, so later registrations do not change the returned list.
        return [.. _skills.Values];
    }

    public async Task<IReadOnlyList<SkillSearchResult>> SearchAsync(
        string query,
        SkillSearchOptions? options = null,
        CancellationToken ct = default)
    {
        options ??= new SkillSearchOptions();

        // Lower-cased and split on whitespace and punctuation; an empty or punctuation-only query
        // gives no terms, so every skill scores 0 and is kept only if MinRelevance is 0 or less.
        var queryTerms = query.ToLowerInvariant()
            .Split([' ', '\t', '\n', '\r', ',', '.', '?', '!', ';', ':', '"', '\'', '(', ')', '[', ']', '/'],
                   StringSplitOptions.RemoveEmptyEntries);

        var results = new List<SkillSearchResult>();

        foreach (var skill in _skills.Values)
        {
            // Apply filters
            if (options.OnlyEnabled && !IsEnabled(skill.SkillId))
                continue;

            if (options.Category != null && !skill.Category.Equals(options.Category))
                continue;

            if (options.MinTrustLevel.HasValue && skill.TrustLevel < options.MinTrustLevel.Value)
                continue;

            var (relevance, matchingKeywords) = CalculateRelevance(skill, queryTerms);

            // Filtered skills are dropped before scoring; Limit is applied only after sorting by
            // relevance.
            if (relevance >= options.MinRelevance)
            {
                results.Add(new SkillSearchResult
                {
                    SkillId = skill.SkillId,
                    Name = skill.Name,
                    Description = skill.Description,
                    Relevance = relevance,
                    MatchingKeywords = matchingKeywords,
                    Category = skill.Category,
                    TrustLevel = skill.TrustLevel
                });
            }
        }

        return results
            .OrderByDescending(r => r.Relevance)
            .Take(options.Limit)
            .ToList();
    }

    public IReadOnlyList<ISkill> GetByCategory(SkillCategory category)
    {
        return [.. _skills.Values.Where(s => s.Category.Equals(category))];
    }

    public IReadOnlyList<ISkill> GetByTrustLevel(SkillTrustLevel trustLevel)
    {
        return [.. _skills.Values.Where(s => s.TrustLevel == trustLevel)];
    }

    /// <summary>
    /// The disable list wins when an id is on both lists.
    /// </summary>
    public bool IsEnabled(string skillId)
    {
        // Check explicit disable list first
        if (_configuration.AlwaysDisabledSkills.Contains(skillId, StringComparer.OrdinalIgnoreCase))
            return false;

        // Check explicit enable list
        if (_configuration.AlwaysEnabledSkills.Contains(skillId, StringComparer.OrdinalIgnoreCase))
            return true;

        // Check runtime state
        return _enabledState.TryGetValue(skillId, out var enabled) && enabled;
    }

    /// <summary>
    /// Ids need not be registered; a flag set here for an unknown id is picked up if that skill
    /// registers later.
    /// </summary>
    public Task<bool> SetEnabledAsync(string skillId, bool enabled, CancellationToken ct = default)
    {
        // Don't allow changing state of always-enabled/disabled skills
        if (_configuration.AlwaysEnabledSkills.Contains(skillId, StringComparer.OrdinalIgnoreCase) ||
            _configuration.AlwaysDisabledSkills.Contains(skillId, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Cannot change enabled state for skill {SkillId} - it is in always enabled/disabled list", skillId);
            return Task.FromResult(false);
        }

        _enabledState[skillId] = enabled;
        _logger.LogInformation("Skill {SkillId} enabled state set to {Enabled}", skillId, enabled);

        return Task.FromResult(true);
    }

    public async Task<int> DiscoverSkillsAsync(IEnumerable<Assembly>? assemblies = null, CancellationToken ct = default)
    {
        // With no assemblies given, only the entry assembly is scanned; a null entry assembly is
        // then skipped by the filter below.
        assemblies ??= [Assembly.GetEntryAssembly()!];

        var discovered = 0;

        foreach (var assembly in assemblies.Where(a => a != null))
        {
            try
            {
                // GetTypes can throw for assemblies with unloadable types; that skips the whole
                // assembly with a warning.
                var skillTypes = assembly.GetTypes()
                    .Where(t => typeof(ISkill).IsAssignableFrom(t)
                             && !t.IsInterface
                             && !t.IsAbstract
                             // Skip infrastructure types that merely implement ISkill for registration
                             // tracking (e.g. the daemon's generic file-backed adapter) — those are
                             // loaded from disk, not from reflection-discovered assemblies.
                             && t.GetCustomAttribute<SkillDiscoveryIgnoredAttribute>() == null);

                foreach (var skillType in skillTypes)
                {
                    try
                    {
                        var skill = (ISkill?)ActivatorUtilities.CreateInstance(_serviceProvider, skillType);
                        if (skill != null)
                        {
                            await RegisterAsync(skill, ct);
                            // Counts every skill handed to RegisterAsync, including ones skipped
                            // as unavailable or refused as displacements, so the total can exceed
                            // what was registered.
                            discovered++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to instantiate skill type {SkillType}", skillType.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to scan assembly {Assembly} for skills", assembly.FullName);
            }
        }

        _logger.LogInformation("Discovered {Count} skills from assemblies", discovered);
        return discovered;
    }

    public SkillFunction? GetFunction(string skillId, string functionName)
    {
        var skill = GetSkill(skillId);
        if (skill == null)
            return null;

        return skill.GetFunctions()
            .FirstOrDefault(f => f.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Here the enable list wins when an id is on both lists, the opposite of IsEnabled; IsEnabled
    /// still reports such a skill as disabled.
    /// </summary>
    private bool DetermineInitialEnabledState(ISkill skill)
    {
        // Explicit always-enabled
        if (_configuration.AlwaysEnabledSkills.Contains(skill.SkillId, StringComparer.OrdinalIgnoreCase))
            return true;

        // Explicit always-disabled
        if (_configuration.AlwaysDisabledSkills.Contains(skill.SkillId, StringComparer.OrdinalIgnoreCase))
            return false;

        // System skills default to enabled
        if (skill.TrustLevel == SkillTrustLevel.System)
            return true;

        // Check auto-enable policy
        if (_configuration.AutoEnableSkills && _securityPolicy.CanAutoEnable(skill))
            return true;

        // Default to disabled for safety
        return false;
    }

    /// <summary>
    /// Per term: name 0.4, keyword 0.3, description 0.2, category 0.1. Example: a term found in the
    /// name and description scores 0.6; two such terms add to 1.2 and are capped at 1.0.
    /// </summary>
    private static (double relevance, List<string> matchingKeywords) CalculateRelevance(ISkill skill, string[] queryTerms)
    {
        var matchingKeywords = new List<string>();
        var relevance = 0.0;

        var skillNameLower = skill.Name.ToLowerInvariant();
        var skillDescLower = skill.Description.ToLowerInvariant();
        var skillKeywordsLower = skill.Keywords.Select(k => k.ToLowerInvariant()).ToList();

        foreach (var term in queryTerms)
        {
            // Name match is highest weight
            if (skillNameLower.Contains(term))
            {
                relevance += 0.4;
                matchingKeywords.Add(term);
            }

            // Keyword match
            var keywordMatch = skillKeywordsLower.FirstOrDefault(k => k.Contains(term) || term.Contains(k));
            if (keywordMatch != null)
            {
                relevance += 0.3;
                if (!matchingKeywords.Contains(keywordMatch))
                    matchingKeywords.Add(keywordMatch);
            }

            // Description match
            if (skillDescLower.Contains(term))
            {
                relevance += 0.2;
            }

            // Category match
            if (skill.Category.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                relevance += 0.1;
            }
        }

        // Normalize to 0-1 range
        relevance = Math.Min(1.0, relevance);

        return (relevance, matchingKeywords);
    }
}
