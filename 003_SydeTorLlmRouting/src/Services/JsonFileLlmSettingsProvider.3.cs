/*
 * Reads and writes task routing preferences and vendor settings through LoadSettings and
 * SaveSettings, and runs each operation on the thread pool with Task.Run. Writes take
 * PreferenceWriteGate, reload from disk, change the loaded copy and then save it, so writes in
 * this process run one at a time and each starts from the latest saved state. Conditional writes
 * compare the version token of the stored preference with the caller's expected token. Provider
 * saves merge against a baseline recorded in Baselines, which lets them detect edits made by
 * another editor. Consuming or clearing a key also takes a gate from LlmProviderAuthority for the
 * stored authority token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services
{
    public partial class JsonFileLlmSettingsProvider : ILlmSettingsProvider
    {
        /// <summary>
        /// Returns the result of ClonePreference rather than the loaded entry. An unknown function
        /// type leaves value null, so the task yields null.
        /// </summary>
        public Task<LlmFunctionPreference?> GetFunctionPreferenceAsync(string functionType)
        {
            return Task.Run(() =>
            {
                var settings = LoadSettings();
                settings.TryGetValue(functionType, out var value);
                return value == null ? null : ClonePreference(value);
            });
        }

        /// <summary>
        /// Returns one clone per stored entry, so an empty store gives an empty list.
        /// </summary>
        public Task<List<LlmFunctionPreference>> GetAllFunctionPreferencesAsync()
        {
            return Task.Run(() => LoadSettings().Values.Select(ClonePreference).ToList());
        }

        /// <summary>
        /// Uses Default authority, which takes the non-authoritative path below.
        /// </summary>
        public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference)
        {
            return SetFunctionPreferenceAsync(preference, FunctionPreferenceWriteAuthority.Default);
        }

        /// <summary>
        /// AuthoritativeSession stores a clone of the given preference unchanged. Any other
        /// authority stores what PreferenceWithPreservedRouteCapabilities builds from the new
        /// preference and the current settings.
        /// </summary>
        public Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference, FunctionPreferenceWriteAuthority authority)
        {
            // The preference is cloned before the task is queued, so changes the caller makes to
            // its object after this call don't alter what gets written.
            preference = ClonePreference(preference);
            return Task.Run(() =>
            {
                try
                {
                    // Holding the gate from load through save stops another write in this process
                    // from saving in between and having its change overwritten.
                    lock (PreferenceWriteGate)
                    {
                        var settings = LoadSettings();
                        settings[preference.FunctionType] = authority == FunctionPreferenceWriteAuthority.AuthoritativeSession
                            ? ClonePreference(preference)
                            : PreferenceWithPreservedRouteCapabilities(preference, settings);
                        SaveSettings(settings);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures are logged and returned as false instead of thrown, so callers must
                    // check the result.
                    RuntimePlatform.TraceWarning($"Failed to save LLM preference for {preference.FunctionType}: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Forwards all three arguments to the exact variant unchanged.
        /// </summary>
        public Task<FunctionPreferenceConditionalWriteResult> TrySetFunctionPreferenceAsync(
            LlmFunctionPreference preference,
            FunctionPreferenceWriteAuthority authority,
            FunctionPreferenceVersion expected)
        {
            return TrySetExactFunctionPreferenceAsync(preference, authority, expected);
        }

        public Task<FunctionPreferenceConditionalWriteResult> TrySetExactFunctionPreferenceAsync(
            LlmFunctionPreference preference,
            FunctionPreferenceWriteAuthority authority,
            FunctionPreferenceVersion expected)
        {
            preference = ClonePreference(preference);
            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var before = LoadSettings();
                        // A missing entry counts as a mismatch, so this method can't create a new
                        // function type. If the stored entry now yields a different token than
                        // expected, for example because another write replaced it after expected
                        // was taken, nothing is written and the result is (false, null).
                        if (!before.TryGetValue(preference.FunctionType, out var current) ||
                            FunctionPreferenceVersion.FromPreference(current).Token != expected.Token)
                            return new FunctionPreferenceConditionalWriteResult(false, null);

                        var settings = LoadSettings();
                        settings[preference.FunctionType] = authority == FunctionPreferenceWriteAuthority.AuthoritativeSession
                            ? ClonePreference(preference)
                            : PreferenceWithPreservedRouteCapabilities(preference, settings);
                        SaveSettings(settings);
                        // Returns the version of the value as stored, which can differ from the
                        // argument on the non-authoritative path. The caller can pass it as
                        // expected in its next conditional write.
                        return new FunctionPreferenceConditionalWriteResult(true,
                            FunctionPreferenceVersion.FromPreference(settings[preference.FunctionType]));
                    }
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning(
                        $"Failed to conditionally save LLM preference for {preference.FunctionType}: {ex.Message}");
                    // An exception gives the same (false, null) result as a token mismatch.
                    return new FunctionPreferenceConditionalWriteResult(false, null);
                }
            });
        }

        /// <summary>
        /// Deletes only when the stored entry's token equals expected. A missing entry also fails,
        /// so deleting twice with the same version succeeds only the first time.
        /// </summary>
        public Task<FunctionPreferenceConditionalWriteResult> TryDeleteFunctionPreferenceAsync(
            string functionType,
            FunctionPreferenceWriteAuthority authority,
            FunctionPreferenceVersion expected)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var settings = LoadSettings();
                        if (!settings.TryGetValue(functionType, out var current) ||
                            FunctionPreferenceVersion.FromPreference(current).Token != expected.Token)
                            return new FunctionPreferenceConditionalWriteResult(false, null);
                        settings.Remove(functionType);
                        SaveSettings(settings);
                        // The success result carries an absent-version marker for the function
                        // type instead of a token from a stored preference.
                        return new FunctionPreferenceConditionalWriteResult(true,
                            FunctionPreferenceVersion.Absent(functionType));
                    }
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning(
                        $"Failed to conditionally delete LLM preference for {functionType}: {ex.Message}");
                    return new FunctionPreferenceConditionalWriteResult(false, null);
                }
            });
        }

        /// <summary>
        /// Looks up by vendor name and returns a clone from CloneProvider, or null when no entry
        /// exists.
        /// </summary>
        public Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName)
        {
            return Task.Run(() =>
            {
                var settings = LoadSettings();
                settings.TryGetValue(providerName, out var value);
                return value == null ? null : CloneProvider(value);
            });
        }

        public Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync()
        {
            return Task.Run(() => LoadSettings().Values.Select(CloneProvider).ToList());
        }

        public Task<bool> DeleteFunctionPreferenceAsync(string functionType)
        {
            return DeleteFunctionPreferenceAsync(functionType, FunctionPreferenceWriteAuthority.Default);
        }

        /// <summary>
        /// Unconditional delete: no version token is checked, so it removes whatever is stored,
        /// even an entry changed since the caller last read it.
        /// </summary>
        public Task<bool> DeleteFunctionPreferenceAsync(string functionType, FunctionPreferenceWriteAuthority authority)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var settings = LoadSettings();
                        settings.Remove(functionType);
                        SaveSettings(settings);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning($"Failed to delete LLM preference for {functionType}: {ex.Message}");
                    return false;
                }
            });
        }

        public Task<SaveProviderResult> SaveProviderAsync(
            LlmProviderSettings settings,
            ProviderSaveSource source = ProviderSaveSource.Editor)
        {
            // The baseline is looked up with the caller's own object. The candidate is a copy, so
            // later edits to that object don't change what is saved.
            var candidate = CloneProvider(settings);
            Baselines.TryGetValue(settings, out var baseline);

            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var disk = LoadSettings();
                        disk.TryGetValue(candidate.ProviderName, out var committed);
                        // Three-way merge of the baseline the editor started from, the committed
                        // value now on disk and the edited candidate. Only Persist writes
                        // anything, and Conflict leaves the file untouched.
                        switch (LlmProviderSaveMerge.Merge(baseline, committed, candidate))
                        {
                            case LlmProviderSaveMerge.MergeOutcome.Conflict:
                                RuntimePlatform.TraceWarning(
                                    $"Save aborted for {candidate.ProviderName}: the on-disk value changed since it was last loaded (another editor).");
                                return SaveProviderResult.Conflict;
                            case LlmProviderSaveMerge.MergeOutcome.Persist:
                                // Only saves from the editor mark the vendor through
                                // ProviderAuthorityState.Set. Other sources write the value
                                // without that mark.
                                if (source == ProviderSaveSource.Editor)
                                    ProviderAuthorityState.Set(candidate.ProviderName);
                                disk[candidate.ProviderName] = candidate;
                                SaveSettings(disk);
                                // Records the saved copy in Baselines, keyed by that copy.
                                Baselines.AddOrUpdate(candidate, candidate);
                                return SaveProviderResult.Saved;
                            // Unchanged writes nothing and records no baseline, yet still reports
                            // Saved.
                            default: // Unchanged -- no-op, don't cache a spurious entry
                                return SaveProviderResult.Saved;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning($"Failed to save LLM provider {candidate.ProviderName}: {ex.Message}");
                    // Any exception is reported as Conflict, so callers get the same result for a
                    // failed write as for a detected concurrent edit.
                    return SaveProviderResult.Conflict;
                }
            });
        }

        /// <summary>
        /// Hands the stored key to adoptIfAbsent and blanks it in the file only when that callback
        /// returns true. Returns false when there is no entry, no key, a token mismatch, a refusal
        /// or an error.
        /// </summary>
        public Task<bool> TryConsumeProviderApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var disk = LoadSettings();
                        if (!disk.TryGetValue(providerName, out var committed)) return false;
                        // Surrounding whitespace is trimmed, so a key made only of spaces counts
                        // as absent and nothing is written.
                        var key = committed.ApiKey?.Trim();
                        if (string.IsNullOrEmpty(key)) return false;
                        var token = committed.Authority.Token;
                        // The gate for the stored token stays locked while the callback runs and
                        // the file is saved, so other code using the same gate can't act on the
                        // key in the meantime.
                        var gate = LlmProviderAuthority.ForToken(token);
                        gate.Lock();
                        try
                        {
                            // If the token no longer matches the gate, the key is left as it is
                            // and false is returned.
                            if (!LlmProviderAuthority.Matches(token, gate)) return false;
                            // The callback is waited on synchronously because C# does not allow
                            // await inside a lock statement.
                            if (!adoptIfAbsent(key).GetAwaiter().GetResult()) return false;
                            // The key is blanked only after adoption succeeded, so a callback that
                            // returns false or throws leaves the key in the file.
                            committed.ApiKey = "";
                            LlmProviderAuthority.BeginEditor(committed);
                            SaveSettings(disk);
                            return true;
                        }
                        finally { gate.Unlock(); }
                    }
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning($"Failed to consume LLM provider key for {providerName}: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Clears every stored trace of the vendor's key, but only after clearAuthoritative reports
        /// success while both locks are held.
        /// </summary>
        public Task<bool> ClearProviderApiKeyAsync(string providerName, Func<Task<bool>> clearAuthoritative)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (PreferenceWriteGate)
                    {
                        var db = LoadSettings();
                        if (!db.TryGetValue(providerName, out var committed))
                            return false;

                        var token = committed.Authority.Token;
                        // Without an authority token there is no gate to take, so nothing is
                        // cleared.
                        if (string.IsNullOrEmpty(token)) return false;
                        var gate = LlmProviderAuthority.ForToken(token);
                        gate.Lock();
                        try
                        {
                            if (!LlmProviderAuthority.Matches(token, gate)) return false;
                            // A null callback is treated as a refusal, and the stored key stays.
                            if (clearAuthoritative == null || !clearAuthoritative().GetAwaiter().GetResult())
                                return false;

                            // All key fields are reset together, including the encrypted form, the
                            // last-four hint and the presence flags, so no field still reports a
                            // configured key.
                            committed.ApiKey = "";
                            committed.ApiKeyEncrypted = "";
                            committed.ApiKeyLast4 = "";
                            committed.ApiKeyConfigured = false;
                            committed.ApiKeyLongLived = false;
                            committed.HasApiKey = false;
                            committed.IsEncrypted = false;
                            committed.DebounceSignal = true;
                            // BeginEditor is applied to the cleared entry before the single save
                            // below, so both changes reach the file together.
                            LlmProviderAuthority.BeginEditor(committed);
                            SaveSettings(db);
                            return true;
                        }
                        finally { gate.Unlock(); }
                    }
                }
                catch (Exception ex)
                {
                    RuntimePlatform.TraceWarning($"Failed to clear LLM provider key for {providerName}: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Seeds a default preference only for a function type that has no entry. It returns true
        /// when it wrote one and false when an entry already existed.
        /// </summary>
        public Task<bool> EnsureFunctionPreferenceAsync(
            string functionType,
            string preferredProvider,
            string preferredModel,
            string? fallbackProvider = null,
            string? fallbackModel = null,
            bool requiresVision = false)
        {
            return Task.Run(() =>
            {
                lock (PreferenceWriteGate)
                {
                    var settings = LoadSettings();
                    if (settings.TryGetValue(functionType, out _))
                    {
                        // Already configured by the user — never override.
                        return false;
                    }

                    // When a fallback argument is null, a built-in vendor and model are used instead.
                    // For example, ("x", "p", "m") stores preferred p/m, the built-in fallback pair,
                    // MaxRetries 2, and false for both vision flags.
                    settings[functionType] = new LlmFunctionPreference
                    {
                        FunctionType = functionType,
                        PreferredProvider = preferredProvider,
                        PreferredModel = preferredModel,
                        FallbackProvider = fallbackProvider ?? "Anthropic",
                        FallbackModel = fallbackModel ?? "claude-sonnet-4-6",
                        MaxRetries = 2,
                        RequiresVision = requiresVision,
                        SkipNonVisionModels = requiresVision
                    };
                    SaveSettings(settings);
                    return true;
                }
            });
        }
    }
}
