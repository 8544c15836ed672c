/*
 * Stores provider settings and per-function routing preferences in one JSON file, serializing
 * every operation both within the process (a monitor shared by all instances for the same full
 * path) and across processes (an exclusively opened sibling lock file). Each public operation
 * takes a lease through Acquire, which reloads the whole file into _data, so no state is reused
 * from an earlier lease; writers change _data and call SaveLocked before the lease ends. When a
 * secret protector is configured, API keys appear in plaintext only in memory and are written to
 * the file as protected references, with _storedKeys remembering each protected form between load
 * and save. Provider DTOs handed out are clones tracked in a weak table so SaveProviderAsync can
 * refuse a save based on an outdated revision, and preference writes respect user pins unless the
 * caller has explicit user authority.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Secrets;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// JSON file provider for LLM settings.
/// </summary>
public partial class JsonFileLlmSettingsProvider : ILlmSettingsProvider
{
    /// <summary>
    /// Indented output is used for both the plain and the protected document forms.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// Optional; when null, keys stay in the file as plaintext and no migration is attempted.
    /// </summary>
    private readonly ISecretProtector? _apiKeyProtector;
    /// <summary>
    /// Shared gate object taken from Gates, so every instance pointing at the same full path locks
    /// the same monitor.
    /// </summary>
    private readonly object _lock;
    /// <summary>
    /// Replaced by every LoadLocked; outside a lease it holds whatever the last lease left and may
    /// be out of date.
    /// </summary>
    private SettingsFile _data;
    /// <summary>
    /// Provider name (case-insensitive) to the protected reference and, when this host could
    /// unprotect it, the plaintext; rebuilt on each load and on each protected save.
    /// </summary>
    private Dictionary<string, StoredApiKey> _storedKeys = new(StringComparer.OrdinalIgnoreCase);
    private sealed record StoredApiKey(string Protected, string? Plaintext);
    /// <summary>
    /// Keyed by DTO instance, so tracked objects stay collectable; records the path, name and
    /// UpdatedAt at hand-out time, which SaveProviderAsync uses as the expected revision. Static,
    /// so a DTO from one instance carries its path into another.
    /// </summary>
    private static readonly ConditionalWeakTable<LlmProviderSettings, ProviderBaseline> Baselines = new();

    private sealed record ProviderBaseline(string Path, string Name, DateTime? Revision);

    // One gate per canonical settings path in this process. The dictionary uses the platform's own
    // file-name/path identity semantics: case-insensitive on Windows and exact on other hosts.
    private static readonly ConcurrentDictionary<string, object> Gates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public JsonFileLlmSettingsProvider(string path) : this(path, null)
    {
    }

    public JsonFileLlmSettingsProvider(string path, ISecretProtector? apiKeyProtector)
    {
        // Normalizing to a full path lets relative and absolute spellings of the same file share
        // one gate.
        _path = Path.GetFullPath(path);
        _apiKeyProtector = apiKeyProtector;
        _lock = Gates.GetOrAdd(_path, _ => new object());
        // Empty until the first Acquire loads the file.
        _data = new SettingsFile();
    }

    /// <summary>
    /// Reads the file into _data, moves protected keys into memory, and returns true when the file
    /// should be rewritten in protected form. Runs only while the lease from Acquire is held.
    /// </summary>
    private bool LoadLocked()
    {
        // Replace the key caches before any early return from a non-write operation, so they always
        // describe the file just loaded rather than what an earlier load found.
        _storedKeys = new(StringComparer.OrdinalIgnoreCase);

        if (!File.Exists(_path))
        {
            // A missing file behaves as empty settings and never triggers a save.
            _data = new SettingsFile();
            return false;
        }

        var json = File.ReadAllText(_path);
        // A file that parses to an array or scalar is rejected; a JSON syntax error also surfaces
        // as JsonException, and either way Acquire releases the lease and rethrows.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("The settings file has no settings object.");
        var migrated = false;

        if (root["Providers"] is JsonArray providers)
        {
            foreach (var node in providers.OfType<JsonObject>())
            {
                var name = ReadString(node, nameof(LlmProviderSettings.ProviderName));
                var stored = ReadString(node, ProtectedApiKeyProperty);
                // The protected reference never reaches the DTO; from here on it lives only in
                // _storedKeys.
                node.Remove(ProtectedApiKeyProperty);
                if (!string.IsNullOrEmpty(ReadString(node, ApiKeyProperty)))
                {
                    // A plaintext key in the file is migrated and redacted on the next write by a
                    // process that has a protector configured.
                    migrated |= _apiKeyProtector is not null;
                    continue;
                }
                // Entries without a name or a stored reference have nothing to cache.
                if (string.IsNullOrEmpty(stored) || name is null)
                {
                    continue;
                }

                // Without a protector this is null, so the next branch keeps the reference opaque.
                var plaintext = _apiKeyProtector?.Unprotect(stored!);
                if (string.IsNullOrEmpty(plaintext))
                {
                    // A managed protected key with no configured protector on this host is redacted from
                    // the explicit public DTO, but its opaque reference is preserved in the cache so
                    // an unrelated non-secret save does not destroy it.
                    _storedKeys[name] = new StoredApiKey(stored!, null);
                    continue;
                }

                // Putting the plaintext into the node lets callers see the key through the DTO's
                // ApiKey as if it had been stored plainly.
                node[ApiKeyProperty] = plaintext;
                _storedKeys[name] = new StoredApiKey(stored!, plaintext);
                // References starting with "v1:" are accepted as current; others are re-protected,
                // and only a result that starts with "v1:" replaces the cached reference and
                // requests a save.
                if (!stored!.StartsWith("v1:", StringComparison.Ordinal))
                {
                    // More than one process may be opening the old plaintext concurrently. The exclusive
                    // lease serializes the read/migrate/save as one unit and rechecks the stable plaintext.
                    var upgraded = _apiKeyProtector!.Protect(plaintext);
                    if (upgraded.StartsWith("v1:", StringComparison.Ordinal))
                    {
                        _storedKeys[name] = new StoredApiKey(upgraded, plaintext);
                        migrated = true;
                    }
                }
            }
        }

        // Deserializing from the edited tree means the DTO sees plaintext keys and no protected
        // property.
        _data = JsonSerializer.Deserialize<SettingsFile>(root) ?? throw new JsonException("The settings file has no settings object.");
        return migrated;
    }

    private static string? ReadString(JsonObject node, string property)
    {
        // Non-string values such as numbers or objects read as null rather than throwing.
        return node[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// Returns a lease that must be disposed on the same thread, since Lease releases the monitor
    /// with Monitor.Exit. The monitor is entered before the lock file, so threads in this process
    /// queue on the monitor instead of racing on the file.
    /// </summary>
    private IDisposable Acquire()
    {
        // The in-process monitor and the exclusively opened lock file are both held across the
        // complete load → mutate → write unit.
        Monitor.Enter(_lock);
        FileStream? stream = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The lock file is opened without sharing, which serializes separate processes using the
            // same settings path.
            var deadline = Environment.TickCount64 + 5_000;
            // Retries every 10 ms while another holder has the lock file; once 5 seconds have
            // passed the IOException is no longer filtered and propagates to the outer catch.
            while (stream == null)
            {
                try
                {
                    stream = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(10);
                }
            }
            // Every lease reloads, so reads and writes see the file as it is now, including other
            // processes' writes.
            if (LoadLocked())
            {
                // Persist the one-time safe upgrade of an existing file, but do not make an otherwise
                // read-only operation fail because the settings directory is unwritable. This lasts only
                // while this process still holds the cross-process lease.
                try
                {
                    SaveLocked();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                }
            }
            // The lease owns both the monitor and the lock stream from here; the catch below
            // covers only failures before this point.
            return new Lease(_lock, stream);
        }
        catch
        {
            // Releases in reverse order of taking on any failure, including a load error, then
            // rethrows.
            stream?.Dispose();
            Monitor.Exit(_lock);
            throw;
        }
    }

    /// <summary>
    /// Writes the whole of _data while the caller holds the lease. Plain serialization is used only
    /// when there is no protector and no cached protected reference to preserve.
    /// </summary>
    private void SaveLocked()
    {
        var document = _apiKeyProtector is null && _storedKeys.Count == 0 ? null : ToProtectedDocument();
        // A unique name beside the target keeps the move within one directory and lets CreateNew
        // succeed.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (document is null)
                {
                    // Legacy callers without a protection provider must retain their old behavior.
                    JsonSerializer.Serialize(stream, _data, JsonOptions);
                }
                else
                {
                    JsonSerializer.Serialize(stream, document, JsonOptions);
                }
                // Flush(true) pushes the data to disk before the rename makes it visible.
                stream.Flush(true);
            }
            // Finish the complete temp file before replacing the prior complete document, so there is
            // no partial-settings state.
            File.Move(temporary, _path, true);
        }
        finally
        {
            // Only present when writing or moving failed; a successful move leaves nothing to
            // delete.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Builds the on-disk form from _data, replacing each plaintext key with a protected reference,
    /// and rebuilds _storedKeys to match what was written. A provider with no key and no unreadable
    /// cached reference ends up with no key at all, so clearing ApiKey removes the stored secret.
    /// </summary>
    private JsonObject ToProtectedDocument()
    {
        var root = JsonSerializer.SerializeToNode(_data)!.AsObject();
        if (root["Providers"] is not JsonArray providers)
        {
            return root;
        }

        // Built fresh so providers removed from _data, or whose key was cleared, drop out of the
        // cache.
        var protectedKeys = new Dictionary<string, StoredApiKey>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in providers.OfType<JsonObject>())
        {
            var name = ReadString(node, nameof(LlmProviderSettings.ProviderName));
            if (name is null)
            {
                // Unnamed providers are written without any key handling.
                continue;
            }

            _storedKeys.TryGetValue(name, out var prior);
            var apiKey = ReadString(node, ApiKeyProperty);
            if (!string.IsNullOrEmpty(apiKey))
            {
                if (_apiKeyProtector is null)
                {
                    // No protection boundary was configured: the legacy public/plaintext format is the
                    // only thing this process can honestly preserve.
                    continue;
                }
                // Reusing the cached reference while the plaintext is unchanged keeps the file
                // stable across saves; for example, saving an unrelated field leaves the stored
                // reference exactly as loaded instead of protecting the same key again.
                var protectedValue = prior?.Plaintext is not null
                    && string.Equals(prior.Plaintext, apiKey, StringComparison.Ordinal)
                    && prior.Protected.StartsWith("v1:", StringComparison.Ordinal)
                        ? prior.Protected
                        : _apiKeyProtector.Protect(apiKey);
                if (string.IsNullOrEmpty(protectedValue))
                {
                    // Thrown inside the lease; during a migration save in Acquire it is swallowed,
                    // elsewhere it reaches the caller and the file is left unchanged.
                    throw new InvalidOperationException("The provider API key could not be protected for storage.");
                }
                // The plaintext is nulled in the written document only; _data keeps it for the
                // rest of the lease.
                node[ApiKeyProperty] = null;
                node[ProtectedApiKeyProperty] = protectedValue;
                protectedKeys[name] = new StoredApiKey(protectedValue, apiKey);
            }
            else if (prior is not null && prior.Plaintext is null)
            {
                // A protected key this host cannot read is carried over unchanged.
                node[ProtectedApiKeyProperty] = prior.Protected;
                // Keeps the unreadable reference alive for the next save as well.
                protectedKeys[name] = prior;
            }
        }
        _storedKeys = protectedKeys;
        return root;
    }

    /// <summary>
    /// Ties the monitor and the lock stream together so one using block releases both.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private readonly object _gate;
        private readonly FileStream _stream;
        public Lease(object gate, FileStream stream) { _gate = gate; _stream = stream; }
        public void Dispose()
        {
            // The lock stream is closed first, then the monitor; the lock file itself stays on
            // disk.
            _stream.Dispose();
            Monitor.Exit(_gate);
        }
    }

    /// <summary>
    /// Hands out a copy so callers cannot change _data, and records its baseline for the optimistic
    /// check in SaveProviderAsync. Adding cannot collide because the clone is a new key.
    /// </summary>
    private LlmProviderSettings TrackProvider(LlmProviderSettings value)
    {
        var clone = CloneProvider(value);
        Baselines.Add(clone, new(_path, clone.ProviderName, clone.UpdatedAt));
        return clone;
    }

    /// <summary>
    /// A JSON round trip copies every serialized property; anything not serialized is lost in the
    /// copy.
    /// </summary>
    private static LlmProviderSettings CloneProvider(LlmProviderSettings value) => JsonSerializer.Deserialize<LlmProviderSettings>(
        JsonSerializer.Serialize(value))!;

    public Task<LlmFunctionPreference?> GetFunctionPreferenceAsync(string functionType)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            // Only an enabled row matches; a disabled row for the type yields null, the same as no
            // row.
            return ClonePreference(_data.Preferences.FirstOrDefault(p =>
                string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase) && p.IsEnabled));
        });
    }

    public Task<List<LlmFunctionPreference>> GetAllFunctionPreferencesAsync()
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            // Unlike the single lookup, disabled rows are included.
            return _data.Preferences.Select(preference => ClonePreference(preference)!).ToList();
        });
    }

    /// <summary>
    /// GalnoLor's default write mediator. Legacy callers keep their behavior except that an explicit
    /// fallback pair is validated instead of silently ignored by the UI.
    /// </summary>
    public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference)
    {
        // Automatic authority means a user-pinned row can only be rewritten when its routing
        // fields stay the same.
        return SetFunctionPreferenceAsync(preference, FunctionPreferenceWriteAuthority.Automatic);
    }

    /// <summary>
    /// The authority-aware write path. An Automatic writer cannot overwrite a user-pinned row.
    /// </summary>
    public Task<bool> SetFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority)
    {
        // Cloned before the task runs so later changes by the caller do not leak into the write.
        preference = ClonePreference(preference)!;
        return Task.Run(() =>
        {
            // An invalid fallback pair fails before any lock is taken.
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out var _))
            {
                return false;
            }
            using var _ = Acquire();
            // A freshly generated MutationRevision is used here.
            return ApplyPreferenceLocked(preference, authority, preserveRequestedMutationRevision: false) is not null;
        });
    }

    /// <summary>
    /// Exact conditional convention for multi-process users. Expected is the UI's full row snapshot,
    /// including an absent/nil sentinel; the comparison, user-pin authority, and write share this lease.
    /// </summary>
    public Task<FunctionPreferenceConditionalWriteResult> TrySetFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
    {
        return TrySetExactFunctionPreferenceAsync(preference, authority, expected);
    }

    /// <summary>
    /// The exact-mutation convention. It preserves the requesting identity's opaque revision
    /// for idempotent retry. A later claim returns StaleSlot without blind-overwriting current facts.
    /// </summary>
    public Task<FunctionPreferenceConditionalWriteResult> TrySetExactFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
    {
        preference = ClonePreference(preference)!;
        return Task.Run(() =>
        {
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(preference, out var _))
            {
                return new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Rejected,
                    null);
            }
            using var _ = Acquire();
            // The version check and the write happen under the same lease, so no other writer can
            // slip between them.
            var current = FindPreferenceLocked(preference.FunctionType);
            // Expected must describe the current row exactly, including its absence; any
            // difference returns StaleSlot with a copy of the current row so the caller can retry
            // from it.
            if (FunctionPreferenceVersion.Capture(preference.FunctionType, current) != expected)
            {
                return new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.StaleSlot,
                    ClonePreference(current));
            }
            var updated = ApplyPreferenceLocked(preference, authority, preserveRequestedMutationRevision: true);
            // Rejected here means the row is user-pinned and the automatic change altered its
            // routing fields.
            return updated is null
                ? new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Rejected,
                    ClonePreference(current))
                : new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Succeeded,
                    ClonePreference(updated));
        });
    }

    public Task<FunctionPreferenceConditionalWriteResult> TryDeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            var current = FindPreferenceLocked(functionType);
            if (FunctionPreferenceVersion.Capture(functionType, current) != expected)
            {
                return new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.StaleSlot,
                    ClonePreference(current));
            }
            // A missing row cannot be deleted even when expected matched its absence; a pinned row
            // needs UserExplicit authority.
            if (current is null ||
                (authority != FunctionPreferenceWriteAuthority.UserExplicit &&
                 LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt)))
            {
                return new FunctionPreferenceConditionalWriteResult(
                    FunctionPreferenceConditionalWriteStatus.Rejected,
                    ClonePreference(current));
            }
            _data.Preferences.Remove(current);
            SaveLocked();
            return new FunctionPreferenceConditionalWriteResult(
                FunctionPreferenceConditionalWriteStatus.Succeeded,
                null);
        });
    }

    /// <summary>
    /// Case-insensitive on the function type; returns the first match if duplicates exist.
    /// </summary>
    private LlmFunctionPreference? FindPreferenceLocked(string functionType) => _data.Preferences.FirstOrDefault(p =>
        string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared writer for the preference paths; returns the stored row, or null when a user pin
    /// blocks the change. Callers hold the lease.
    /// </summary>
    private LlmFunctionPreference? ApplyPreferenceLocked(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        bool preserveRequestedMutationRevision)
    {
        var candidate = ClonePreference(preference)!;
        var current = FindPreferenceLocked(preference.FunctionType);
        if (current is not null &&
            LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt) &&
            authority != FunctionPreferenceWriteAuthority.UserExplicit)
        {
            // Compared case-insensitively over the six routing fields; other fields such as the
            // known-good data may still differ and are written.
            if (!string.Equals(current.PreferredProvider, candidate.PreferredProvider, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.PreferredModel, candidate.PreferredModel, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.FallbackProvider, candidate.FallbackProvider, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.FallbackModel, candidate.FallbackModel, StringComparison.OrdinalIgnoreCase) ||
                current.IsEnabled != candidate.IsEnabled ||
                current.RequiresVision != candidate.RequiresVision)
            {
                return null;
            }
            // Non-factual task-completion advice (for example Pin/Re-verify) cannot mutate a user pin.
            candidate.UpdatedBy = current.UpdatedBy;
            // Copying the pin means an automatic write with the same routing keeps the row pinned.
            candidate.PinnedByUserAt = current.PinnedByUserAt;
        }
        // Removes every row for the type, so duplicates in the file collapse into the one added
        // below.
        _data.Preferences.RemoveAll(p => string.Equals(p.FunctionType, candidate.FunctionType, StringComparison.OrdinalIgnoreCase));
        candidate.UpdatedAt = DateTime.UtcNow;
        // A preserved revision is normalized; for example an upper-case 32-hex-digit value is
        // stored in lower case, while a value with dashes or any other format is replaced by a new
        // one.
        candidate.MutationRevision = preserveRequestedMutationRevision &&
                                     Guid.TryParseExact(candidate.MutationRevision, "N", out var revision)
            ? revision.ToString("N")
            : Guid.NewGuid().ToString("N");
        if (authority == FunctionPreferenceWriteAuthority.UserExplicit)
        {
            candidate.UpdatedBy = "user";
            // An existing pin time is kept, so re-saving a pinned row does not move it forward.
            candidate.PinnedByUserAt ??= DateTime.UtcNow;
        }
        _data.Preferences.Add(candidate);
        SaveLocked();
        return candidate;
    }

    /// <summary>
    /// Field-by-field copy so stored rows and returned rows never share an instance.
    /// </summary>
    private static LlmFunctionPreference? ClonePreference(LlmFunctionPreference? preference) => preference is null ? null : new()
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

    public Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            var provider = _data.Providers.FirstOrDefault(x => string.Equals(x.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
            // Clone and tracking happen under the lease so the baseline revision matches the
            // loaded file.
            return provider is null ? null : TrackProvider(provider);
        });
    }

    public Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync()
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            // Disabled providers are omitted here, while the single lookup returns them.
            return _data.Providers.Where(p => p.IsEnabled).Select(TrackProvider).ToList();
        });
    }

    /// <summary>
    /// Runs on the caller's thread and blocks it for the whole lease. Priority follows list order:
    /// first enabled provider with a key, then first enabled local provider, then a built-in name.
    /// Because a save re-adds a provider at the end, saving can change which one wins.
    /// </summary>
    public string GetDefaultProvider()
    {
        using var _ = Acquire();
        var preferred = _data.Providers.FirstOrDefault(p => p.IsEnabled && !string.IsNullOrWhiteSpace(p.ApiKey));
        if (preferred is not null) return preferred.ProviderName;
        var local = _data.Providers.FirstOrDefault(p => p.IsEnabled && p.IsLocalProvider);
        if (local is not null) return local.ProviderName;
        return "Ollama";
    }

    public string GetDefaultModel(string provider)
    {
        using (Acquire())
        {
            var stored = _data.Providers.FirstOrDefault(x => string.Equals(x.ProviderName, provider, StringComparison.OrdinalIgnoreCase));
            // A blank stored default falls through to the built-in table after the lease is
            // released.
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.DefaultModel)) return stored.DefaultModel;
        }
        // Matching is case-insensitive through the lower-cased name; any unknown provider gets the
        // same model as the first case.
        return provider.ToLowerInvariant() switch
        {
            "openai" => "gpt-5-mini",
            "claude" => "claude-haiku-4-5-20251001",
            "gemini" => "gemini-2.5-flash",
            "ollama" => "llama3.1:8b",
            _ => "gpt-5-mini",
        };
    }

    public Task<bool> DeleteFunctionPreferenceAsync(string functionType)
    {
        // Automatic authority cannot remove a user-pinned row, so this returns false for one.
        return DeleteFunctionPreferenceAsync(functionType, FunctionPreferenceWriteAuthority.Automatic);
    }

    public Task<bool> DeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire(); var current = FindPreferenceLocked(functionType);
            if (current is null ||
                (authority != FunctionPreferenceWriteAuthority.UserExplicit &&
                 LlmPreferenceAuthors.IsUserPinned(current.PinnedByUserAt)))
            {
                return false;
            }
            _data.Preferences.Remove(current);
            SaveLocked();
            return true;
        });
    }

    /// <summary>
    /// Saves one provider under an optimistic check against the revision the caller last saw,
    /// stamps it, and moves the caller's object to the new revision. For an existing provider the
    /// result carries its prior default model.
    /// </summary>
    public Task<SaveProviderResult> SaveProviderAsync(LlmProviderSettings settings, ProviderSaveSource source = ProviderSaveSource.GalnoLorSettings)
    {
        // Treat the object as an immutable snapshot: copy it before crossing the thread boundary.
        var candidate = CloneProvider(settings);
        // Looked up on the caller's instance, not the clone, since only handed-out or previously
        // saved instances are tracked.
        Baselines.TryGetValue(settings, out var baseline);
        return Task.Run(() =>
        {
            // Validation runs before the lease, so a rejected DTO never touches the file.
            if (!LlmProviderLocalityPolicy.TryValidateForSave(candidate, out var validationError))
            {
                return new SaveProviderResult { Success = false, Error = validationError };
            }
            using var _ = Acquire(); var existing = _data.Providers.FirstOrDefault(p => string.Equals(p.ProviderName, candidate.ProviderName, StringComparison.OrdinalIgnoreCase));
            // A tracked DTO that changed provider name or settings file is not a safe optimistic base.
            if (baseline is not null && (!string.Equals(baseline.Path, _path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
                                         !string.Equals(baseline.Name, candidate.ProviderName, StringComparison.OrdinalIgnoreCase)))
            {
                return new SaveProviderResult { Success = false, Error = "The provider identity changed. Reload before saving." };
            }
            // A new provider carries neither a tracked baseline nor a revision; an existing provider must
            // match the expected revision exactly.
            var revision = baseline is null ? candidate.UpdatedAt : baseline.Revision;
            // An untracked DTO that has UpdatedAt still acts as an expectation; only an untracked
            // one without it counts as new.
            var untrackedNew = baseline is null && !revision.HasValue;
            // Example: the file holds T1 and the DTO was handed out at T1, so the save proceeds;
            // after another process saved T2, T1 no longer matches and the save is refused. A new
            // provider is refused if one by that name already exists.
            if (existing is null ? !untrackedNew : (untrackedNew || existing.UpdatedAt != revision))
            {
                return new SaveProviderResult { Success = false, Error = "The provider changed. Reload before saving." };
            }
            var previousDefaultModel = existing?.DefaultModel;
            // If the stored time is not earlier than now, the new stamp is one tick later, so
            // revisions only move forward; e.g. stored 10:00:00.0000005 with now 10:00:00.0000003
            // gives 10:00:00.0000006.
            var saveStartedAt = DateTime.UtcNow;
            // Only a settings-screen save records a user edit; other sources keep the prior user-edit time.
            candidate.UpdatedAt = existing?.UpdatedAt is { } prior && prior >= saveStartedAt
                ? prior.AddTicks(1)
                : saveStartedAt;
            candidate.UserEditedAt = source == ProviderSaveSource.GalnoLorSettings
                ? saveStartedAt
                : existing?.UserEditedAt;
            // Remove-then-add moves the provider to the end of the list.
            _data.Providers.RemoveAll(p => string.Equals(p.ProviderName, candidate.ProviderName, StringComparison.OrdinalIgnoreCase));
            _data.Providers.Add(candidate);
            SaveLocked();
            // The saved DTO is the next exact CAS expectation. If it is saved again without another load,
            // the process has intentionally observed its own authoritative write.
            settings.UpdatedAt = candidate.UpdatedAt;
            settings.UserEditedAt = candidate.UserEditedAt;
            // Removed first because ConditionalWeakTable.Add throws when the key is already
            // present.
            Baselines.Remove(settings);
            Baselines.Add(settings, new(_path, candidate.ProviderName, candidate.UpdatedAt));
            return new SaveProviderResult { Success = true, PreviousDefaultModel = previousDefaultModel };
        });
    }

    /// <summary>
    /// Hands the current key to adoptIfAbsent while the lease is held and, only when it reports
    /// true, removes the key from this file and advances UpdatedAt, which makes any outstanding
    /// tracked DTO stale for SaveProviderAsync. The callback runs synchronously inside the lease,
    /// so it must not use this provider for the same path, whose lock file is held here.
    /// </summary>
    public Task<bool> TryConsumeProviderApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            var provider = _data.Providers.FirstOrDefault(p => string.Equals(p.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
            // No provider or no key returns false without calling the callback.
            if (string.IsNullOrEmpty(provider?.ApiKey))
            {
                return false;
            }

            if (!adoptIfAbsent(provider.ApiKey).GetAwaiter().GetResult())
            {
                return false;
            }

            provider.ApiKey = null;
            var now = DateTime.UtcNow;
            // Same forward-only stamp as in SaveProviderAsync.
            provider.UpdatedAt = provider.UpdatedAt is { } priorConsume && priorConsume >= now
                ? priorConsume.AddTicks(1)
                : now;
            // With a protector, ToProtectedDocument now writes no key for this provider because
            // ApiKey is null.
            SaveLocked();
            return true;
        });
    }

    /// <summary>
    /// Clears the provider's stored key and then the authoritative copy; returns whether either
    /// was cleared.
    /// </summary>
    public Task<bool> ClearProviderApiKeyAsync(
        string providerName,
        Func<Task<bool>> clearAuthoritative)
    {
        return Task.Run(() =>
        {
            using var _ = Acquire();
            var provider = _data.Providers.FirstOrDefault(p =>
                string.Equals(p.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
            // A provider whose key is already empty skips the file write.
            var cleared = !string.IsNullOrEmpty(provider?.ApiKey);
            if (cleared)
            {
                provider!.ApiKey = null;
                var now = DateTime.UtcNow;
                provider.UpdatedAt = provider.UpdatedAt is { } priorClear && priorClear >= now
                    ? priorClear.AddTicks(1)
                    : now;
                SaveLocked();
            }
            // Also clear after a promotion crashed with the provider already carrying nil apiKey.
            var authoritativeResult = clearAuthoritative().GetAwaiter().GetResult();
            // clearAuthoritative runs in every case, inside the lease, and its result is combined
            // so a key removed from either place counts.
            return cleared || authoritativeResult;
        });
    }

    public Task<bool> EnsureFunctionPreferenceAsync(
        string functionType, string preferredProvider, string preferredModel,
        string? fallbackProvider = null, string? fallbackModel = null, bool requiresVision = false)
    {
        return Task.Run(() =>
        {
            // A materializer must never clobber an existing choice or leave a half-pair.
            if (!LlmFunctionPreferenceValidation.TryValidateFallbackPair(fallbackProvider, fallbackModel, out var _))
            {
                return false;
            }
            using var _ = Acquire();
            // Any existing row, enabled or not, blocks materialization.
            if (_data.Preferences.Any(p => string.Equals(p.FunctionType, functionType, StringComparison.OrdinalIgnoreCase)))
                return false;
            // No row exists at this point, so the pin check in ApplyPreferenceLocked cannot reject
            // the write.
            return ApplyPreferenceLocked(new LlmFunctionPreference
            {
                FunctionType = functionType,
                PreferredProvider = preferredProvider,
                PreferredModel = preferredModel,
                FallbackProvider = fallbackProvider,
                FallbackModel = fallbackModel,
                RequiresVision = requiresVision,
                UpdatedBy = "llm-router:auto-materialization"
            }, FunctionPreferenceWriteAuthority.Automatic, preserveRequestedMutationRevision: false) is not null;
        });
    }
}
