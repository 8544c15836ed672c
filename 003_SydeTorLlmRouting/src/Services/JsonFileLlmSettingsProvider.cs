/*
 * Persists function preferences and provider settings in one JSON file that all instances
 * resolving to the same full path share. Each call that touches the data goes through Acquire,
 * which takes a per-path in-process monitor, then an exclusive companion ".lock" file, then
 * reloads the file into _data, so every call works on current disk contents. Writes change _data
 * and call SaveLocked while the lease is still held, and disposing the lease releases both locks.
 * Preference writes are limited by authority and user pins, and conditional calls compare a
 * captured version. Provider saves compare against a baseline attached to each copy handed out.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Stores Router settings in one JSON file. Reads are atomic and
/// every update holds a single lock across load, merge, and replace.
/// </summary>
public partial class JsonFileLlmSettingsProvider : ILlmSettingsProvider
{
    /// <summary>
    /// Indented output only affects readability of the file, not what is stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// One gate object per full path, shared by every instance in the process, so two providers on
    /// the same file serialize on the same monitor; on Windows paths differing only by case name
    /// the same file, hence the case-insensitive comparer there.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal);
    /// <summary>
    /// Keyed by object reference, so only the exact copies handed out by TrackProvider, or objects
    /// re-registered after a save, have a baseline; entries disappear once the caller drops the
    /// object.
    /// </summary>
    private static readonly ConditionalWeakTable<LlmProviderSettings, ProviderBaseline> Baselines = new();

    private readonly string _path;
    private readonly object _lock;
    /// <summary>
    /// Meaningful only while a lease is held, because every Acquire replaces it with a fresh load.
    /// </summary>
    private SettingsFile _data;

    public JsonFileLlmSettingsProvider(string path)
    {
        // Normalizing makes relative and absolute spellings of one file share a gate and a lock
        // file.
        _path = Path.GetFullPath(path);
        _lock = Gates.GetOrAdd(_path, static _ => new object());
        _data = new SettingsFile();
    }

    private static SettingsFile Load(string path)
    {
        // A missing file counts as empty settings, but a file containing the JSON literal null
        // throws instead; any exception here propagates through Acquire, which releases both
        // locks.
        return File.Exists(path) ? JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path)) ?? throw new JsonException("The settings file has no settings object.") : new SettingsFile();
    }

    private IDisposable Acquire()
    {
        // The monitor is taken first so threads in this process queue here instead of spinning on
        // the lock file.
        Monitor.Enter(_lock);
        FileStream? fileLock = null;
        try
        {
            // The directory must exist before the lock file can be created beside the settings
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // TickCount64 is in milliseconds and does not jump with wall-clock changes, so this is
            // a five-second retry budget.
            var deadline = Environment.TickCount64 + 5000;
            while (fileLock is null)
            {
                // FileShare.None makes the lock file exclusive across processes; an IOException
                // before the deadline sleeps 10 ms and retries, after it the filter is false and
                // the exception reaches the outer catch.
                try { fileLock = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (Environment.TickCount64 < deadline) { Thread.Sleep(10); }
            }
            // Reloading only after both locks are held makes changes written by other processes
            // visible.
            _data = Load(_path);
            return new Lease(_lock, fileLock);
        }
        catch
        {
            // A failed Acquire releases whatever it took before rethrowing, so nothing stays held.
            fileLock?.Dispose();
            Monitor.Exit(_lock);
            throw;
        }
    }

    private void SaveLocked()
    {
        // The unique name means CreateNew cannot collide with a temp file left behind earlier, and
        // keeping it beside the target makes the move a rename on the same volume.
        var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, _data, JsonOptions);
                // Flushing to disk before the rename means the replaced file is never a partly
                // written one.
                stream.Flush(true);
            }
            // Overwriting in one move means readers see either the old or the new content.
            File.Move(tmp, _path, true);
        }
        finally
        {
            // Move already consumed the temp file on success, so File.Exists
            // is usually false and this cleanup is a no-op; it only matters
            // if the Move itself failed after opening the temp file.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Hands out a copy and records the path, name and UpdatedAt it was read with;
    /// SaveProviderAsync later checks these.
    /// </summary>
    private LlmProviderSettings TrackProvider(LlmProviderSettings value)
    {
        var copy = CloneProvider(value)!;
        Baselines.Add(copy, new ProviderBaseline(_path, copy.ProviderName, copy.UpdatedAt));
        return copy;
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, but only properties the serializer writes survive it.
    /// </summary>
    private static LlmProviderSettings? CloneProvider(LlmProviderSettings value)
        => JsonSerializer.Deserialize<LlmProviderSettings>(JsonSerializer.Serialize(value));

    public Task<LlmFunctionPreference?> GetFunctionPreferenceAsync(string functionType)
        => Task.Run(() =>
        {
            // Only an enabled match counts, so a disabled preference returns null just like a
            // missing one.
            using (Acquire())
                return ClonePreference(_data.Preferences.FirstOrDefault(p => string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase) && p.IsEnabled));
        });

    public Task<List<LlmFunctionPreference>> GetAllFunctionPreferencesAsync()
        => Task.Run(() =>
        {
            // Unlike the single lookup, disabled preferences are included here.
            using (Acquire())
                return _data.Preferences.Select(preference => ClonePreference(preference)!).ToList();
        });
    /// <summary>
    /// Automatic authority means a user-pinned preference can only be rewritten with its routing
    /// unchanged.
    /// </summary>
    public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference)
        => SetFunctionPreferenceAsync(preference, FunctionPreferenceWriteAuthority.Automatic);

    public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference, FunctionPreferenceWriteAuthority authority)
    {
        // Cloning before Task.Run keeps later changes by the caller out of the queued write.
        preference = ClonePreference(preference)!;
        return Task.Run(() =>
        {
            // An invalid fallback pair returns false before any lock is taken or the file is read.
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out _)) return false;
            // ApplyPreferenceLocked returns null when a pin refuses the write.
            using (Acquire()) return ApplyPreferenceLocked(preference, authority, preserveRequestedMutationRevision: false) is not null;
        });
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
        preference = ClonePreference(preference)!;
        return Task.Run(() =>
        {
            // An invalid fallback pair is reported as AuthorityDenied with no current value.
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out _))
                return new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.AuthorityDenied,
                    null);
            using (Acquire())
            {
                var current = FindPreferenceLocked(preference.FunctionType);
                // The stored entry, possibly null, is captured and compared with the caller's
                // expected version; on mismatch the caller gets a copy of the current entry to
                // retry from.
                if (FunctionPreferenceVersion.Capture(preference.FunctionType, current) != expected)
                    return new FunctionPreferenceConditionalWriteResult(
                        FunctionPreferenceConditionalWriteStatus.VersionMismatch,
                        ClonePreference(current));
                // Here the caller's MutationRevision is kept if it parses as an N-format GUID,
                // instead of a fresh one being generated.
                var saved = ApplyPreferenceLocked(preference, authority, preserveRequestedMutationRevision: true);
                return saved is null
                    ? new FunctionPreferenceConditionalWriteResult(
                        FunctionPreferenceConditionalWriteStatus.AuthorityDenied,
                        ClonePreference(current))
                    : new FunctionPreferenceConditionalWriteResult(
                        FunctionPreferenceConditionalWriteStatus.Applied,
                        ClonePreference(saved));
            }
        });
    }

    public Task<FunctionPreferenceConditionalWriteResult> TryDeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
        => Task.Run(() =>
        {
            using (Acquire())
            {
                var current = FindPreferenceLocked(functionType);
                if (FunctionPreferenceVersion.Capture(functionType, current) != expected)
                    return new FunctionPreferenceConditionalWriteResult(
                        FunctionPreferenceConditionalWriteStatus.VersionMismatch,
                        ClonePreference(current));
                // An absent entry whose version matched is still AuthorityDenied, since there is
                // nothing to delete.
                if (current is null || (authority != FunctionPreferenceWriteAuthority.Administrative
                    && LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt)))
                    return new FunctionPreferenceConditionalWriteResult(
                        FunctionPreferenceConditionalWriteStatus.AuthorityDenied,
                        ClonePreference(current));
                // Removes the instance that was found, leaving other entries untouched.
                _data.Preferences.Remove(current);
                SaveLocked();
                return new FunctionPreferenceConditionalWriteResult(FunctionPreferenceConditionalWriteStatus.Applied, null);
            }
        });

    /// <summary>
    /// Function types match case-insensitively, and the first match wins.
    /// </summary>
    private LlmFunctionPreference? FindPreferenceLocked(string functionType)
        => _data.Preferences.FirstOrDefault(p => string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));

    private LlmFunctionPreference? ApplyPreferenceLocked(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        bool preserveRequestedMutationRevision)
    {
        // The stored entry is always a separate clone from any object the caller can still reach.
        var candidate = ClonePreference(preference)!;
        var current = FindPreferenceLocked(preference.FunctionType);
        // A pinned entry accepts a non-administrative write only when its routing is identical;
        // for example, a pin on provider A with model m1 refuses an automatic write asking for A
        // with m2, but accepts one that changes only the known-good fields.
        if (current is not null && LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt)
            && authority != FunctionPreferenceWriteAuthority.Administrative)
        {
            var observableRoutingUnchanged =
                string.Equals(current.PreferredProvider, candidate.PreferredProvider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.PreferredModel, candidate.PreferredModel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.FallbackProvider, candidate.FallbackProvider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.FallbackModel, candidate.FallbackModel, StringComparison.OrdinalIgnoreCase)
                && current.IsEnabled == candidate.IsEnabled
                && current.RequiresVision == candidate.RequiresVision;
            if (!observableRoutingUnchanged)
                return null;
            // Carrying over author and pin time stops an accepted non-administrative write from
            // unpinning the entry.
            candidate.UpdatedBy = current.UpdatedBy;
            candidate.PinnedByUserAt = current.PinnedByUserAt;
        }
        // Every case variant of the function type is removed, so at most one entry per type
        // remains.
        _data.Preferences.RemoveAll(p => string.Equals(p.FunctionType, candidate.FunctionType, StringComparison.OrdinalIgnoreCase));
        candidate.UpdatedAt = DateTime.UtcNow;
        // A revision such as "abc" fails to parse and gets a new GUID; a valid one is rewritten in
        // the lowercase N form.
        candidate.MutationRevision = preserveRequestedMutationRevision
            && Guid.TryParseExact(candidate.MutationRevision, "N", out var requestedRevision)
            ? requestedRevision.ToString("N") : Guid.NewGuid().ToString("N");
        // Administrative writes mark the entry as user-authored and pinned, keeping any pin time
        // the caller already supplied.
        if (authority == FunctionPreferenceWriteAuthority.Administrative)
        {
            candidate.UpdatedBy = "user";
            candidate.PinnedByUserAt ??= DateTime.UtcNow;
        }
        _data.Preferences.Add(candidate);
        SaveLocked();
        return candidate;
    }

    /// <summary>
    /// A field-by-field copy: a property added to LlmFunctionPreference must be added here, or
    /// copies and stored writes will drop it.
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
    /// Returns a tracked copy whether or not the provider is enabled.
    /// </summary>
    public Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName)
        => Task.Run(() =>
        {
            using (Acquire())
            {
                var value = _data.Providers.FirstOrDefault(x => string.Equals(x.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
                return value is null ? null : TrackProvider(value);
            }
        });

    public Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync()
        => Task.Run(() =>
        {
            // Only enabled providers are returned, each as a tracked copy.
            using (Acquire())
                return _data.Providers.Where(p => p.IsEnabled).Select(TrackProvider).ToList();
        });
    /// <summary>
    /// Priority is the first enabled provider with a non-blank API key in file order, then the
    /// first enabled local one, then a fixed name; this call blocks synchronously on the locks.
    /// </summary>
    public string GetDefaultProvider()
    {
        using (Acquire())
        {
            var cloud = _data.Providers.FirstOrDefault(p => p.IsEnabled && !string.IsNullOrWhiteSpace(p.ApiKey));
            if (cloud is not null) return cloud.ProviderName;
            var local = _data.Providers.FirstOrDefault(p => p.IsEnabled && p.IsLocalProvider);
            if (local is not null) return local.ProviderName;
        }
        return "Ollama";
    }

    public string GetDefaultModel(string provider)
    {
        using (Acquire())
        {
            var stored = _data.Providers.FirstOrDefault(x => string.Equals(x.ProviderName, provider, StringComparison.OrdinalIgnoreCase));
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.DefaultModel))
                return stored.DefaultModel!;
        }
        // A stored non-blank DefaultModel wins; otherwise a built-in model is chosen by
        // lower-cased provider name, and unknown names get the same model as the first case.
        return provider.ToLowerInvariant() switch
        {
            "openai" => "gpt-5-mini",
            "claude" => "claude-haiku-4-5-20251001",
            "gemini" => "gemini-2.5-flash",
            "ollama" => "llama3.1:8b",
            _ => "gpt-5-mini"
        };
    }

    /// <summary>
    /// Automatic authority cannot delete a user-pinned preference.
    /// </summary>
    public Task<bool> DeleteFunctionPreferenceAsync(string functionType)
        => DeleteFunctionPreferenceAsync(functionType, FunctionPreferenceWriteAuthority.Automatic);

    public Task<bool> DeleteFunctionPreferenceAsync(string functionType, FunctionPreferenceWriteAuthority authority)
        => Task.Run(() =>
        {
            using (Acquire())
            {
                var preference = _data.Preferences.FirstOrDefault(p => string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
                // A missing entry and a protected one both give false, so callers cannot tell them
                // apart.
                if (preference is null || (authority != FunctionPreferenceWriteAuthority.Administrative
                    && LlmPreferenceAuthors.IsUserPinned(preference.PinnedByUserAt))) return false;
                _data.Preferences.Remove(preference);
                SaveLocked();
                return true;
            }
        });

    public Task<SaveProviderResult> SaveProviderAsync(LlmProviderSettings settings, ProviderSaveSource source = ProviderSaveSource.User)
    {
        // The baseline is looked up on the caller's object, not the clone, since only the caller's
        // reference can be registered.
        Baselines.TryGetValue(settings, out var baseline);
        var candidate = CloneProvider(settings)!;
        return Task.Run(() =>
        {
            // Locality validation runs before any lock, and a failure never touches the file.
            if (!LlmProviderLocalityPolicy.TryValidateForSave(candidate, out var localityError))
                return new SaveProviderResult
                {
                    Success = false,
                    Error = localityError
                };
            using (Acquire())
            {
                var existing = _data.Providers.FirstOrDefault(p => string.Equals(p.ProviderName, candidate.ProviderName, StringComparison.OrdinalIgnoreCase));
                // An object read from another file or under another name is refused, such as a
                // copy from file A saved through an instance for file B.
                if (baseline is not null && (!string.Equals(baseline.Path, _path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    || !string.Equals(baseline.Name, candidate.ProviderName, StringComparison.OrdinalIgnoreCase)))
                    return new SaveProviderResult { Success = false, Error = "The provider identity changed. Reload before saving." };
                // Without a baseline the caller built the object, so its own UpdatedAt is the
                // revision it expects.
                var expectedRevision = baseline is null ? candidate.UpdatedAt : baseline.Revision;
                // A new provider is accepted only from an untracked object with null UpdatedAt; an
                // existing one only when its UpdatedAt equals the expected revision and the object
                // is not an untracked one with null UpdatedAt. Reading at revision T and saving
                // after another save moved it past T fails.
                if (existing is null && (baseline is not null || expectedRevision is not null)
                    || existing is not null && (existing.UpdatedAt != expectedRevision || (baseline is null && expectedRevision is null)))
                    return new SaveProviderResult { Success = false, Error = "The provider changed. Reload before saving." };
                var previousDefaultModel = existing?.DefaultModel;
                var now = DateTime.UtcNow;
                // Revisions strictly increase: if the clock is at or behind the stored value, the
                // stored value plus one tick is used; with no existing entry the comparison is
                // false and now is used.
                candidate.UpdatedAt = now <= existing?.UpdatedAt
                    ? existing.UpdatedAt!.Value.AddTicks(1) : now;
                // Only user saves stamp UserEditedAt; other sources keep the existing value, or
                // null for a new provider.
                candidate.UserEditedAt = source == ProviderSaveSource.User ? now : existing?.UserEditedAt;
                _data.Providers.RemoveAll(p => string.Equals(p.ProviderName, candidate.ProviderName, StringComparison.OrdinalIgnoreCase));
                _data.Providers.Add(candidate);
                SaveLocked();
                // Writing the new revision back and re-registering the baseline lets the same
                // object be saved again without reloading.
                settings.UpdatedAt = candidate.UpdatedAt;
                settings.UserEditedAt = candidate.UserEditedAt;
                // Remove comes first because Add throws when the key already has an entry.
                Baselines.Remove(settings);
                Baselines.Add(settings, new ProviderBaseline(_path, candidate.ProviderName, candidate.UpdatedAt));
                return new SaveProviderResult { Success = true, PreviousDefaultModel = previousDefaultModel };
            }
        });
    }

    /// <summary>
    /// The callback runs and is waited on while both locks are held, so it must not call back into
    /// a store for the same file, whose lock file stays exclusive until this returns.
    /// </summary>
    public Task<bool> TryConsumeProviderApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
        => Task.Run(() =>
        {
            using (Acquire())
            {
                var provider = _data.Providers.FirstOrDefault(p => string.Equals(p.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(provider?.ApiKey) || !adoptIfAbsent(provider.ApiKey).GetAwaiter().GetResult()) return false;
                provider.ApiKey = null;
                var now = DateTime.UtcNow;
                // Bumping the revision makes baselines taken before the key was removed stale, so
                // an old copy still holding the key cannot be saved back.
                provider.UpdatedAt = now <= provider.UpdatedAt
                    ? provider.UpdatedAt!.Value.AddTicks(1) : now;
                SaveLocked();
                return true;
            }
        });

    /// <summary>
    /// The stored key is cleared if present, then the callback always runs.
    /// </summary>
    public Task<bool> ClearProviderApiKeyAsync(string providerName, Func<Task<bool>> clearAuthoritative)
        => Task.Run(() =>
        {
            using (Acquire())
            {
                var provider = _data.Providers.FirstOrDefault(p => string.Equals(p.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
                var cleared = !string.IsNullOrEmpty(provider?.ApiKey);
                if (cleared)
                {
                    provider!.ApiKey = null;
                    var now = DateTime.UtcNow;
                    provider.UpdatedAt = now <= provider.UpdatedAt
                        ? provider.UpdatedAt!.Value.AddTicks(1) : now;
                    SaveLocked();
                }
                // The non-short-circuit | makes the callback run even when a local key was
                // cleared; the result is true if either side cleared something.
                return cleared | clearAuthoritative().GetAwaiter().GetResult();
            }
        });

    /// <summary>
    /// Creates a preference only when none exists for the function type in any case variant,
    /// enabled or not, and writes it with automatic authority.
    /// </summary>
    public Task<bool> EnsureFunctionPreferenceAsync(
        string functionType,
        string preferredProvider,
        string preferredModel,
        string? fallbackProvider = null,
        string? fallbackModel = null,
        bool requiresVision = false)
        => Task.Run(() =>
        {
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(fallbackProvider, fallbackModel, out _)) return false;
            using (Acquire())
            {
                if (_data.Preferences.Any(p => string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase))) return false;
                return ApplyPreferenceLocked(new LlmFunctionPreference { FunctionType = functionType,
                    PreferredProvider = preferredProvider, PreferredModel = preferredModel, FallbackProvider = fallbackProvider,
                    FallbackModel = fallbackModel, RequiresVision = requiresVision,
                    UpdatedBy = "llm-router:auto-materialization" },
                    FunctionPreferenceWriteAuthority.Automatic, preserveRequestedMutationRevision: false) is not null;
            }
        });

    /// <summary>
    /// Path, name and UpdatedAt as they were when the object was handed out or last saved.
    /// </summary>
    private sealed record ProviderBaseline(string Path, string Name, DateTime? Revision);

    /// <summary>
    /// Dispose releases the lock file and then the monitor, the reverse of the order Acquire took
    /// them, and must run exactly once per lease because a second Monitor.Exit would throw.
    /// </summary>
    private sealed class Lease(object gate, FileStream stream) : IDisposable
    {
        public void Dispose()
        {
            stream.Dispose();
            Monitor.Exit(gate);
        }
    }}
