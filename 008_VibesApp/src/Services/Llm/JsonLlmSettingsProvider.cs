/*
 * Keeps LLM provider settings and per-function model preferences in memory as one SettingsFile,
 * loaded once in the constructor and rewritten in full as indented JSON after each successful
 * change. Every read and write takes the same lock, and preference reads hand out copies so
 * callers cannot alter stored entries. All preference writes go through ApplyPreferenceLocked,
 * which replaces any entry with the same function type (case-insensitive), stamps UpdatedAt and a
 * revision, and refuses to change a user-pinned entry unless the caller has UserPinned authority.
 * Conditional writes and deletes first compare a captured version of the current entry with the
 * caller's expected version, then report Conflict, Blocked or Applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// File-backed implementation of <see cref="ILlmSettingsProvider"/> for the
/// MAUI host. Persists provider settings and function preferences to a small
/// JSON file.
/// </summary>
public sealed class JsonLlmSettingsProvider : ILlmSettingsProvider
{
    /// <summary>
    /// WriteIndented only shapes the output; Load deserializes with default options, so property
    /// names must match case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// The whole in-memory state; after construction it is touched only under _lock.
    /// </summary>
    private SettingsFile _data;
    private readonly object _lock = new();

    public JsonLlmSettingsProvider(VibesDataPaths paths)
    {
        _path = paths.SettingsPath;
        // Read once here; later edits to the file by anything outside this instance are not seen
        // and are overwritten by the next save.
        _data = Load(_path);
    }

    /// <summary>
    /// A missing file, an unreadable file, malformed JSON or a JSON null all yield an empty
    /// SettingsFile, so startup never fails on a bad file and the next save replaces it.
    /// </summary>
    private static SettingsFile Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<SettingsFile>(json) ?? new SettingsFile();
            }
        }
        catch { /* fall through to empty file */ }
        return new SettingsFile();
    }

    /// <summary>
    /// Used only by SaveProviderAsync, after it has released the lock; the other writers serialize
    /// inline while still holding it.
    /// </summary>
    private void Save()
    {
        lock (_lock)
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
        }
    }

    // ── ILlmSettingsProvider ──

    public Task<LlmFunctionPreference?> GetFunctionPreferenceAsync(string functionType)
    {
        lock (_lock)
        {
            // Only enabled entries count here, so a disabled entry for the type returns null even
            // though FindPreferenceLocked would find it.
            var pref = _data.Preferences.FirstOrDefault(p =>
                string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase) && p.IsEnabled);
            return Task.FromResult(ClonePreference(pref));
        }
    }

    public Task<List<LlmFunctionPreference>> GetAllFunctionPreferencesAsync()
    {
        lock (_lock)
        {
            // Includes disabled entries, each returned as a copy.
            var prefs = _data.Preferences.Select(preference => ClonePreference(preference)!).ToList();
            return Task.FromResult(prefs);
        }
    }

    /// <summary>
    /// Programmatic authority cannot change a user-pinned entry unless the write leaves its
    /// provider, models and flags unchanged.
    /// </summary>
    public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference)
        => SetFunctionPreferenceAsync(preference, FunctionPreferenceWriteAuthority.Programmatic);

    public Task<bool> SetFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority)
    {
        // Validation runs before the lock; a rejected fallback pair returns false without touching
        // state.
        if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out _))
            return Task.FromResult(false);
        lock (_lock)
            return Task.FromResult(ApplyPreferenceLocked(preference, authority, preserveRequestedMutationRevision: false) is not null);
    }

    public Task<FunctionPreferenceConditionalWriteResult> TrySetFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
        => TrySetExactFunctionPreferenceAsync(preference, authority, expected);

    public Task<FunctionPreferenceConditionalWriteResult> TrySetExactFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
    {
        if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out _))
            return Task.FromResult(new FunctionPreferenceConditionalWriteResult(
                FunctionPreferenceConditionalWriteStatus.Blocked, null));

        lock (_lock)
        {
            var current = FindPreferenceLocked(preference.FunctionType);
            // The version is captured from the current entry, or from its absence, so a caller
            // expecting "no entry" conflicts if one now exists; the Conflict result carries a copy
            // of the current entry for a retry.
            if (FunctionPreferenceVersion.Capture(preference.FunctionType, current) != expected)
            {
                return Task.FromResult(new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Conflict,
                    ClonePreference(current)));
            }

            // Passing true keeps the caller's revision when it is a valid GUID, so the caller can
            // predict the version it just wrote.
            var applied = ApplyPreferenceLocked(
                preference,
                authority,
                preserveRequestedMutationRevision: true);
            return Task.FromResult(applied is null
                ? new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Blocked,
                    ClonePreference(current))
                : new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Applied,
                    ClonePreference(applied)));
        }
    }

    public Task<FunctionPreferenceConditionalWriteResult> TryDeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
    {
        lock (_lock)
        {
            var current = FindPreferenceLocked(functionType);
            var actual = FunctionPreferenceVersion.Capture(functionType, current);
            if (actual != expected)
            {
                return Task.FromResult(new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Conflict,
                    ClonePreference(current)));
            }

            // Deleting a missing entry is Blocked even when the expected version matched its
            // absence, and pinned entries need UserPinned authority.
            if (current is null ||
                (authority != FunctionPreferenceWriteAuthority.UserPinned &&
                 LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt)))
            {
                return Task.FromResult(new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Blocked,
                    ClonePreference(current)));
            }

            _data.Preferences.Remove(current);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
            return Task.FromResult(new FunctionPreferenceConditionalWriteResult(
                FunctionPreferenceConditionalWriteStatus.Applied, null));
        }
    }

    /// <summary>
    /// Caller must hold _lock; unlike GetFunctionPreferenceAsync this ignores IsEnabled.
    /// </summary>
    private LlmFunctionPreference? FindPreferenceLocked(string functionType)
        => _data.Preferences.FirstOrDefault(p =>
            string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the stored instance rather than a copy, or null when a pin blocks the write; callers
    /// clone before handing it out.
    /// </summary>
    private LlmFunctionPreference? ApplyPreferenceLocked(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        bool preserveRequestedMutationRevision)
    {
        // Cloning keeps the caller's object separate from stored state, so the stamping below does
        // not change the argument.
        var candidate = ClonePreference(preference)!;
        var existing = FindPreferenceLocked(preference.FunctionType);
        if (existing is not null &&
            LlmPreferenceAuthors.IsUserPinned(existing.PinnedByUserAt) &&
            authority != FunctionPreferenceWriteAuthority.UserPinned)
        {
            // A non-user write to a pinned entry passes only if it changes nothing here, e.g.
            // stored provider and model differing from the candidate only in letter case; fields
            // outside this check, such as the known-good ones, still come from the candidate,
            // while author and pin time are kept from the existing entry.
            var semanticallyEqual =
                string.Equals(existing.PreferredProvider, candidate.PreferredProvider, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.PreferredModel, candidate.PreferredModel, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.FallbackProvider, candidate.FallbackProvider, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.FallbackModel, candidate.FallbackModel, StringComparison.OrdinalIgnoreCase) &&
                existing.IsEnabled == candidate.IsEnabled &&
                existing.RequiresVision == candidate.RequiresVision;
            if (!semanticallyEqual) return null;
            candidate.UpdatedBy = existing.UpdatedBy;
            candidate.PinnedByUserAt = existing.PinnedByUserAt;
        }

        // RemoveAll drops every same-type entry, so after the Add below at most one remains for
        // the type.
        _data.Preferences.RemoveAll(p =>
            string.Equals(p.FunctionType, candidate.FunctionType, StringComparison.OrdinalIgnoreCase));
        candidate.UpdatedAt = DateTime.UtcNow;
        // With preservation on, a revision parsing as a 32-digit "N" GUID is kept (written back
        // lowercase); anything else, or preservation off, gets a new GUID, so every applied write
        // changes the revision.
        candidate.MutationRevision = preserveRequestedMutationRevision &&
            Guid.TryParseExact(candidate.MutationRevision, "N", out var requestedRevision)
                ? requestedRevision.ToString("N")
                : Guid.NewGuid().ToString("N");
        // The candidate's own pin time wins if set, otherwise an existing pin is kept, otherwise
        // now, so re-pinning does not reset the original pin time.
        if (authority == FunctionPreferenceWriteAuthority.UserPinned)
        {
            candidate.UpdatedBy = LlmPreferenceAuthors.User;
            candidate.PinnedByUserAt ??= existing is not null && LlmPreferenceAuthors.IsUserPinned(existing.PinnedByUserAt)
                ? existing.PinnedByUserAt
                : DateTime.UtcNow;
        }

        _data.Preferences.Add(candidate);
        // Persisted while the lock is held, so concurrent writers cannot interleave file contents.
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
        return candidate;
    }

    /// <summary>
    /// Field-by-field copy; the string fields are immutable, so sharing them with the source is
    /// harmless.
    /// </summary>
    private static LlmFunctionPreference? ClonePreference(LlmFunctionPreference? preference)
        => preference is null ? null : new LlmFunctionPreference
        {
            Id = preference.Id,
            FunctionType = preference.FunctionType,
            PreferredProvider = preference.PreferredProvider,
            PreferredModel = preference.PreferredModel,
            FallbackProvider = preference.FallbackProvider,
            FallbackModel = preference.FallbackModel,
            IsEnabled = preference.IsEnabled,
            RequiresVision = preference.RequiresVision,
            CreatedAt = preference.CreatedAt,
            UpdatedAt = preference.UpdatedAt,
            CreatedBy = preference.CreatedBy,
            UpdatedBy = preference.UpdatedBy,
            PinnedByUserAt = preference.PinnedByUserAt,
            AuditCorrelationId = preference.AuditCorrelationId,
            MutationRevision = preference.MutationRevision,
            KnownGoodProvider = preference.KnownGoodProvider,
            KnownGoodModel = preference.KnownGoodModel,
            KnownGoodConfirmedAt = preference.KnownGoodConfirmedAt
        };

    /// <summary>
    /// Returns the stored object itself, not a copy, and includes disabled providers, unlike
    /// GetAllProviderSettingsAsync.
    /// </summary>
    public Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName)
    {
        lock (_lock)
        {
            return Task.FromResult(_data.Providers.FirstOrDefault(x =>
                string.Equals(x.ProviderName, providerName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync()
    {
        lock (_lock)
        {
            return Task.FromResult(_data.Providers.Where(p => p.IsEnabled).ToList());
        }
    }

    /// <summary>
    /// Priority: first enabled provider in list order with a non-blank API key, then first enabled
    /// local provider, then the hard-coded name.
    /// </summary>
    public string GetDefaultProvider()
    {
        lock (_lock)
        {
            var first = _data.Providers.FirstOrDefault(p => p.IsEnabled && !string.IsNullOrWhiteSpace(p.ApiKey));
            if (first is not null) return first.ProviderName;
            var local = _data.Providers.FirstOrDefault(p => p.IsEnabled && p.IsLocalProvider);
            if (local is not null) return local.ProviderName;
        }
        return "Ollama";
    }

    /// <summary>
    /// A configured DefaultModel wins; otherwise the hard-coded model for the lowercased provider
    /// name is used, and unknown names get the same model as the first case.
    /// </summary>
    public string GetDefaultModel(string provider)
    {
        lock (_lock)
        {
            var s = _data.Providers.FirstOrDefault(x =>
                string.Equals(x.ProviderName, provider, StringComparison.OrdinalIgnoreCase));
            if (s is not null && !string.IsNullOrWhiteSpace(s.DefaultModel)) return s.DefaultModel!;
        }
        return provider.ToLowerInvariant() switch
        {
            "openai" => "gpt-5-mini",
            "claude" => "claude-haiku-4-5-20251001",
            "gemini" => "gemini-2.5-flash",
            "ollama" => "llama3.1:8b",
            _ => "gpt-5-mini"
        };
    }

    public Task<bool> DeleteFunctionPreferenceAsync(string functionType)
        => DeleteFunctionPreferenceAsync(functionType, FunctionPreferenceWriteAuthority.Programmatic);

    /// <summary>
    /// False covers both "no such entry" and "blocked by a user pin", so callers cannot tell them
    /// apart.
    /// </summary>
    public Task<bool> DeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority)
    {
        lock (_lock)
        {
            var pref = _data.Preferences.FirstOrDefault(p =>
                string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            if (pref is null ||
                (authority != FunctionPreferenceWriteAuthority.UserPinned &&
                 LlmPreferenceAuthors.IsUserPinned(pref.PinnedByUserAt)))
            {
                return Task.FromResult(false);
            }

            _data.Preferences.Remove(pref);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
            return Task.FromResult(true);
        }
    }

    public Task<SaveProviderResult> SaveProviderAsync(
        LlmProviderSettings settings,
        ProviderSaveSource source = ProviderSaveSource.SettingsForm)
    {
        // Reject settings that violate the provider locality policy before
        // they are persisted.
        if (!LlmProviderLocalityPolicy.TryValidateForSave(settings, out var error))
        {
            return Task.FromResult(new SaveProviderResult
            {
                Success = false,
                Error = error
            });
        }

        // Replaces any provider with the same name, ignoring case; the settings object is stored
        // as given, not copied.
        lock (_lock)
        {
            _data.Providers.RemoveAll(p =>
                string.Equals(p.ProviderName, settings.ProviderName, StringComparison.OrdinalIgnoreCase));
            _data.Providers.Add(settings);
        }
        // Save takes the lock again to serialize the updated list.
        Save();
        return Task.FromResult(new SaveProviderResult { Success = true });
    }

    /// <summary>
    /// Seeds a preference only if no entry of that type exists, enabled or not; an existing entry
    /// is never overwritten and yields false.
    /// </summary>
    public Task<bool> EnsureFunctionPreferenceAsync(
        string functionType,
        string preferredProvider,
        string preferredModel,
        string? fallbackProvider = null,
        string? fallbackModel = null,
        bool requiresVision = false)
    {
        if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(
                fallbackProvider, fallbackModel, out _))
            return Task.FromResult(false);

        lock (_lock)
        {
            var exists = _data.Preferences.Any(p =>
                string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            if (exists) return Task.FromResult(false);

            var result = ApplyPreferenceLocked(
                new LlmFunctionPreference
                {
                    FunctionType = functionType,
                    PreferredProvider = preferredProvider,
                    PreferredModel = preferredModel,
                    FallbackProvider = fallbackProvider,
                    FallbackModel = fallbackModel,
                    RequiresVision = requiresVision
                },
                FunctionPreferenceWriteAuthority.Programmatic,
                preserveRequestedMutationRevision: false);
            return Task.FromResult(result is not null);
        }
    }

    /// <summary>
    /// Serialized shape of the settings file: two top-level arrays named as these properties.
    /// </summary>
    private sealed class SettingsFile
    {
        public List<LlmProviderSettings> Providers { get; set; } = [];
        public List<LlmFunctionPreference> Preferences { get; set; } = [];
    }
}
