/*
 * Tracks failure cooldowns for providers and for provider/model routes in two dictionaries guarded
 * by one lock, keyed on trimmed names compared case-insensitively. RecordCooldown and the Sync
 * methods open or extend a window, and the availability checks refuse while a window runs or a
 * trial is held. When a window ends the entry keeps PendingHalfOpen set, so
 * TryAcquireRecoveryTrial hands exactly one caller a RecoveryLease that stamps the entry with an
 * owner token. The lease's success removes the entry, its failure re-imposes a longer window
 * through ComputeNextDurationLocked, and disposing it only frees the token. Eviction on insert,
 * ClearExpired and PruneRoutesNotIn bound how many entries are kept.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>In-memory volatile cooldown state tracking. Fully threadsafe.</summary>
public sealed class LlmRouteCooldownState
{
    /// <summary>
    /// These are used when a constructor argument is missing or rejected: the min and max bound
    /// every Clamp call, while the refusal step cap only bounds the doubling ladder in
    /// ComputeNextDurationLocked.
    /// </summary>
    public static readonly TimeSpan DefaultMinCooldown = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultMaxCooldown = TimeSpan.FromHours(24);
    public static readonly TimeSpan DefaultRefusalStepCap = TimeSpan.FromMinutes(60);

    /// <summary>
    /// The clock source can be supplied by the caller; every method reads it once before taking the
    /// lock, so one call works against a single consistent now.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _minCooldown;
    private readonly TimeSpan _maxCooldown;
    private readonly TimeSpan _refusalStepCap;
    /// <summary>
    /// One lock guards both dictionaries and every ScopeEntry inside them; methods whose names end
    /// in Locked assume the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys are stored trimmed and compared ignoring case, so " OpenAI" and "openai" share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, ScopeEntry> _providerEntries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A route entry is independent of the provider entry with the same provider name; a route
    /// check consults both.
    /// </summary>
    private readonly Dictionary<(string, string), ScopeEntry> _routeEntries = new(RouteKeyComparer.Instance);

    /// <summary>
    /// Each setting is validated in order against the already resolved minimum, e.g. minCooldown of
    /// zero falls back to 5 minutes, and a maxCooldown of 2 minutes against a 5 minute minimum
    /// falls back to 24 hours.
    /// </summary>
    public LlmRouteCooldownState(Func<DateTime>? utcNow = null, TimeSpan? minCooldown = null, TimeSpan? maxCooldown = null, TimeSpan? refusalStepCap = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _minCooldown = minCooldown is { } min && min > TimeSpan.Zero ? min : DefaultMinCooldown;
        _maxCooldown = maxCooldown is { } max && max >= _minCooldown ? max : DefaultMaxCooldown;
        _refusalStepCap = refusalStepCap is { } cap && cap >= _minCooldown ? cap : DefaultRefusalStepCap;
    }

    public bool IsProviderAvailable(string providerName)
    {
        // A blank name has no entry to consult, so it is reported as available rather than
        // blocked.
        if (string.IsNullOrWhiteSpace(providerName)) return true;
        var now = _utcNow();
        lock (_gate)
        {
            // An unknown provider is available; a known one is blocked while its window runs or
            // while a recovery trial owns it.
            if (_providerEntries.TryGetValue(providerName.Trim(), out var entry))
                return IsEntryAvailableLocked(entry, now);
            return true;
        }
    }

    /// <summary>
    /// A provider-scope block stops every model of that provider; a blank model only gets the
    /// provider check, since route keys always need a model.
    /// </summary>
    public bool IsRouteAvailable(string providerName, string model)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return true;
        var now = _utcNow();
        var trimmedProvider = providerName.Trim();
        var trimmedModel = model?.Trim();

        lock (_gate)
        {
            // Check provider scope
            if (_providerEntries.TryGetValue(trimmedProvider, out var pEntry) && !IsEntryAvailableLocked(pEntry, now))
                return false;

            // Check route scope
            if (!string.IsNullOrWhiteSpace(trimmedModel) && _routeEntries.TryGetValue((trimmedProvider, trimmedModel), out var rEntry) && !IsEntryAvailableLocked(rEntry, now))
                return false;

            return true;
        }
    }

    /// <summary>
    /// True only while a lease taken at provider scope is outstanding, not for route-scope trials.
    /// </summary>
    public bool IsProviderTrialInFlight(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return false;
        lock (_gate)
        {
            return _providerEntries.TryGetValue(providerName.Trim(), out var entry) && entry.TrialOwner != null;
        }
    }

    /// <summary>
    /// PendingHalfOpen stays set after the window expires, so this reports whether the next request
    /// must first go through a recovery trial.
    /// </summary>
    public bool HasPendingProviderHalfOpen(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return false;
        lock (_gate)
        {
            return _providerEntries.TryGetValue(providerName.Trim(), out var entry) && entry.PendingHalfOpen;
        }
    }

    /// <summary>
    /// Returns the cooldown span applied and, through the out values, the window end and the
    /// entry's backoff step count; a null providerName is not handled here, unlike the other entry
    /// points.
    /// </summary>
    public TimeSpan RecordCooldown(string providerName, string model, LlmCooldownScope scope, TimeSpan requestedRetryAfter, string reason, LlmFailureCategory? category, out DateTime untilUtc, out int consecutiveFailures)
    {
        var now = _utcNow();
        var trimmedProvider = providerName.Trim();
        var trimmedModel = string.IsNullOrWhiteSpace(model) ? null : model.Trim();

        // If route scope requested but model is missing, fall back to provider scope
        var effectiveScope = scope;
        // Route cooldowns need a model, so without one the failure blocks the whole provider
        // instead.
        if (scope == LlmCooldownScope.Route && trimmedModel == null)
            effectiveScope = LlmCooldownScope.Provider;

        lock (_gate)
        {
            ScopeEntry entry;
            if (effectiveScope == LlmCooldownScope.Provider)
            {
                // A new key may first trigger eviction when the dictionary has reached MaxScopes.
                if (!_providerEntries.TryGetValue(trimmedProvider, out entry!))
                {
                    EvictIfNeededLocked(_providerEntries, now);
                    entry = new ScopeEntry();
                    _providerEntries[trimmedProvider] = entry;
                }
            }
            else
            {
                var key = (trimmedProvider, trimmedModel!);
                if (!_routeEntries.TryGetValue(key, out entry!))
                {
                    EvictIfNeededLocked(_routeEntries, now);
                    entry = new ScopeEntry();
                    _routeEntries[key] = entry;
                }
            }

            // 1.  If an active refusal window is already in effect (UntilUtc > now),
            //     a further failure report may only extend it; a shorter retry hint
            //     must not cut the current cooldown window short.
            if (entry.UntilUtc > now)
            {
                // While a window is active the backoff step count is left untouched, so repeated
                // reports inside one window do not climb the ladder.
                var clampedRetry = Clamp(requestedRetryAfter);
                var proposedUntil = now + clampedRetry;

                // E.g. a window ending in 10 minutes and a 3 minute hint: the hint clamps to 5
                // minutes, which ends earlier, so the branch below reports the remaining 10
                // minutes; a 30 minute hint instead moves the end out to 30 minutes.
                if (proposedUntil > entry.UntilUtc)
                {
                    entry.UntilUtc = proposedUntil;
                    entry.RecordedAtUtc = now;
                    entry.Reason = reason ?? entry.Reason;
                    // With a reason given the category is replaced outright, even by null; without
                    // a reason the old category survives unless a new one is supplied.
                    entry.Category = reason == null ? category ?? entry.Category : category;
                    entry.PendingHalfOpen = true;
                    // Dropping the owner means a lease still held for this entry will find itself
                    // superseded and its later success or failure will not touch the entry.
                    entry.TrialOwner = null;

                    untilUtc = entry.UntilUtc;
                    consecutiveFailures = entry.ConsecutiveRefusalSteps;
                    return clampedRetry;
                }

                // The freshly imposed window would end earlier; keep the existing
                // one.  The remaining span is still the cooldown every caller
                // observes, so report it as the applied cooldown.
                untilUtc = entry.UntilUtc;
                consecutiveFailures = entry.ConsecutiveRefusalSteps;
                return entry.UntilUtc - now;
            }

            // 2.  No active window: impose one, stepping the exponential backoff
            //     ladder from whatever the entry had last time.
            var imposedDuration = ComputeNextDurationLocked(entry, requestedRetryAfter, category);
            var newUntil = now + imposedDuration;

            entry.UntilUtc = newUntil;
            entry.RecordedAtUtc = now;
            entry.Reason = reason ?? entry.Reason;
            entry.Category = reason == null ? category ?? entry.Category : category;
            entry.PendingHalfOpen = true;
            entry.TrialOwner = null;

            untilUtc = entry.UntilUtc;
            consecutiveFailures = entry.ConsecutiveRefusalSteps;
            return imposedDuration;
        }
    }

    /// <summary>
    /// Merges a window known elsewhere; an incoming end earlier than the stored one is ignored,
    /// while an equal end still refreshes reason, timestamp and category.
    /// </summary>
    public void SyncProviderEntry(string providerName, DateTime untilUtc, string reason, DateTime recordedAtUtc, LlmFailureCategory? category)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return;
        var now = _utcNow();
        var trimmedProvider = providerName.Trim();

        lock (_gate)
        {
            if (!_providerEntries.TryGetValue(trimmedProvider, out var entry))
            {
                EvictIfNeededLocked(_providerEntries, now);
                entry = new ScopeEntry();
                _providerEntries[trimmedProvider] = entry;
            }

            // The step count is not copied at provider scope, so the local ladder position is kept
            // as it was.
            if (untilUtc >= entry.UntilUtc)
            {
                entry.UntilUtc = untilUtc;
                entry.Reason = reason;
                entry.RecordedAtUtc = recordedAtUtc;
                entry.Category = category;

                // Re-arm half-open gating if the (possibly newly extended) window is active
                if (untilUtc > now)
                    entry.PendingHalfOpen = true;
            }
        }
    }

    public void SyncRouteEntry(string providerName, string model, DateTime untilUtc, string reason, DateTime recordedAtUtc, LlmFailureCategory? category, int consecutiveFailures = 0)
    {
        if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(model)) return;
        var now = _utcNow();
        var key = (providerName.Trim(), model.Trim());

        lock (_gate)
        {
            if (!_routeEntries.TryGetValue(key, out var entry))
            {
                EvictIfNeededLocked(_routeEntries, now);
                entry = new ScopeEntry();
                _routeEntries[key] = entry;
            }

            if (untilUtc >= entry.UntilUtc)
            {
                entry.UntilUtc = untilUtc;
                entry.Reason = reason;
                entry.RecordedAtUtc = recordedAtUtc;
                entry.Category = category;
                // Taking the larger step count keeps a merge from moving the backoff ladder
                // backwards.
                entry.ConsecutiveRefusalSteps = Math.Max(entry.ConsecutiveRefusalSteps, consecutiveFailures);

                if (untilUtc > now)
                    entry.PendingHalfOpen = true;
            }
        }
    }

    /// <summary>
    /// Drops route entries whose provider/model pair is not in the retained set, matched with the
    /// same trimming and case rules as the stored keys.
    /// </summary>
    public void PruneRoutesNotIn(IReadOnlyCollection<(string ProviderName, string Model)> retainedKeys)
    {
        var retained = new HashSet<(string, string)>(
            retainedKeys.Select(k => (k.ProviderName.Trim(), k.Model.Trim())),
            RouteKeyComparer.Instance);

        lock (_gate)
        {
            if (_routeEntries.Count == 0) return;

            // Identify route-scoped entries that are no longer present in configuration.
            // Pending half-open / in-flight trial entries are intentionally left in place,
            // because removing them would lose the half-open gate (and the in-progress probe).
            var stale = new List<(string, string)>();
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it with foreach throws.
            foreach (var kv in _routeEntries)
            {
                if (retained.Contains(kv.Key)) continue;
                var entry = kv.Value;
                if (entry.PendingHalfOpen || entry.TrialOwner != null) continue;
                stale.Add(kv.Key);
            }

            foreach (var key in stale)
            {
                _routeEntries.Remove(key);
            }
        }
    }

    /// <summary>
    /// Returns false when the caller must not send a request now; true with a null lease means no
    /// trial is needed and the request may proceed normally, and true with a lease means this
    /// caller is the single probe.
    /// </summary>
    public bool TryAcquireRecoveryTrial(string providerName, string model, Action<string, string, LlmCooldownScope, LlmFailureCategory?, TimeSpan?, int> onFailure, Action<string, string, LlmCooldownScope> onSuccess, out ILlmCooldownRecoveryLease? lease)
    {
        lease = null;
        if (string.IsNullOrWhiteSpace(providerName)) return true;

        var now = _utcNow();
        var trimmedProvider = providerName.Trim();
        var trimmedModel = string.IsNullOrWhiteSpace(model) ? null : model.Trim();

        lock (_gate)
        {
            // Both scopes are checked before any owner is set, so a route trial is never granted
            // while the provider is still cooling or probing.
            _providerEntries.TryGetValue(trimmedProvider, out var pEntry);
            if (pEntry != null)
            {
                // Check cold window
                if (pEntry.UntilUtc > now) return false;

                // If a trial is in progress at provider scope, block
                if (pEntry.TrialOwner != null) return false;
            }

            ScopeEntry? rEntry = null;
            if (trimmedModel != null)
                _routeEntries.TryGetValue((trimmedProvider, trimmedModel), out rEntry);
            if (rEntry != null)
            {
                // Check cold window
                if (rEntry.UntilUtc > now) return false;

                // If a trial is in progress at route scope, block
                if (rEntry.TrialOwner != null) return false;
            }

            // Determine trial scope: prefer provider-scoped trial when provider is pending half-open
            if (pEntry != null && pEntry.PendingHalfOpen)
            {
                // A fresh object is the identity token; completion methods compare by reference,
                // so a stale lease cannot act on a newer trial.
                var owner = new object();
                pEntry.TrialOwner = owner;
                lease = new RecoveryLease(this, trimmedProvider, trimmedModel, LlmCooldownScope.Provider, owner, onFailure, onSuccess);
                return true;
            }

            if (rEntry != null && rEntry.PendingHalfOpen)
            {
                var owner = new object();
                rEntry.TrialOwner = owner;
                lease = new RecoveryLease(this, trimmedProvider, trimmedModel, LlmCooldownScope.Route, owner, onFailure, onSuccess);
                return true;
            }

            // No pending half-open on either scope: availability was already confirmed above, so
            // no lease is issued.
            return true;
        }
    }

    /// <summary>
    /// Same as RecordSuccessWithResult, discarding whether anything was removed.
    /// </summary>
    public void RecordSuccess(string providerName, string model)
    {
        RecordSuccessWithResult(providerName, model);
    }

    /// <summary>
    /// Removes the provider and route entries whose window has ended, regardless of PendingHalfOpen
    /// or an outstanding trial, and returns true if at least one was removed.
    /// </summary>
    public bool RecordSuccessWithResult(string providerName, string model)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return false;
        var now = _utcNow();
        var trimmedProvider = providerName.Trim();
        var trimmedModel = string.IsNullOrWhiteSpace(model) ? null : model.Trim();

        var cleared = false;

        lock (_gate)
        {
            // Clear provider-scope entry if inactive or expired
            if (_providerEntries.TryGetValue(trimmedProvider, out var pEntry) && pEntry.UntilUtc <= now)
            {
                _providerEntries.Remove(trimmedProvider);
                cleared = true;
            }

            // Clear route-scope entry if inactive or expired
            if (trimmedModel != null && _routeEntries.TryGetValue((trimmedProvider, trimmedModel), out var rEntry) && rEntry.UntilUtc <= now)
            {
                _routeEntries.Remove((trimmedProvider, trimmedModel));
                cleared = true;
            }
        }

        return cleared;
    }

    /// <summary>
    /// Removes the route entry unconditionally, whatever window or trial it holds.
    /// </summary>
    public void ClearRoute(string providerName, string model)
    {
        if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(model)) return;
        var key = (providerName.Trim(), model.Trim());
        lock (_gate)
        {
            _routeEntries.Remove(key);
        }
    }

    public void ClearProvider(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return;
        var trimmed = providerName.Trim();

        lock (_gate)
        {
            _providerEntries.Remove(trimmed);

            // Route keys are collected with ToList before removal, and every model of this
            // provider is cleared along with the provider entry.
            var routeKeysToRemove = _routeEntries.Keys.Where(k => string.Equals(k.Item1, trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var key in routeKeysToRemove)
                _routeEntries.Remove(key);
        }
    }

    /// <summary>
    /// Returns the number of entries removed from both dictionaries combined.
    /// </summary>
    public int ClearExpired()
    {
        var now = _utcNow();
        var removed = 0;

        lock (_gate)
        {
            // Entries still awaiting a recovery trial or holding one are kept even when expired,
            // so the half-open gate survives until a trial succeeds.
            var providerKeysToRemove = _providerEntries.Where(kv => kv.Value.UntilUtc <= now && !kv.Value.PendingHalfOpen && kv.Value.TrialOwner == null).Select(kv => kv.Key).ToList();
            foreach (var key in providerKeysToRemove)
            {
                _providerEntries.Remove(key);
                removed++;
            }

            var routeKeysToRemove = _routeEntries.Where(kv => kv.Value.UntilUtc <= now && !kv.Value.PendingHalfOpen && kv.Value.TrialOwner == null).Select(kv => kv.Key).ToList();
            foreach (var key in routeKeysToRemove)
            {
                _routeEntries.Remove(key);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Returns a snapshot list built under the lock, covering route scope only and only windows
    /// that are still running.
    /// </summary>
    public IReadOnlyList<LlmRouteCooldownRecord> GetActiveRouteCooldowns()
    {
        var now = _utcNow();
        lock (_gate)
        {
            return _routeEntries
                .Where(kv => kv.Value.UntilUtc > now)
                .Select(kv => new LlmRouteCooldownRecord(kv.Key.Item1, kv.Key.Item2, kv.Value.UntilUtc, kv.Value.Reason, kv.Value.RecordedAtUtc, kv.Value.Category, kv.Value.ConsecutiveRefusalSteps))
                .ToList();
        }
    }

    /// <summary>
    /// Computes the next window length. With the 5 minute minimum and 60 minute step cap,
    /// successive calls from step 0 give the clamped hint, then at least 10, 20, 40, and from step
    /// 4 at least 60 minutes.
    /// </summary>
    private TimeSpan ComputeNextDurationLocked(ScopeEntry entry, TimeSpan requestedRetryAfter, LlmFailureCategory? category)
    {
        var clampedRetry = Clamp(requestedRetryAfter);

        // Hard failures do not use exponential backoff
        if (category == LlmFailureCategory.HardFailure)
            return clampedRetry;

        var currentSteps = entry.ConsecutiveRefusalSteps;
        // The stored count stops at 10, so the shift below never exceeds 1 << 10 = 1024.
        entry.ConsecutiveRefusalSteps = Math.Min(currentSteps + 1, 10);

        // The first failure uses only the caller's hint, clamped, and starts the ladder.
        if (currentSteps == 0)
            return clampedRetry;

        var multiplier = 1 << Math.Min(currentSteps, 10);
        var rawNextTicks = _minCooldown.Ticks * multiplier;
        var cappedNextTicks = rawNextTicks > _refusalStepCap.Ticks ? _refusalStepCap.Ticks : rawNextTicks;
        var nextSpan = TimeSpan.FromTicks(cappedNextTicks);

        // The larger of the clamped hint and the ladder value wins, and the ladder value is itself
        // clamped into the min and max range.
        return clampedRetry > nextSpan ? clampedRetry : Clamp(nextSpan);
    }

    /// <summary>
    /// Lock must be held; an entry blocks while its window runs or while a trial owner is set, but
    /// PendingHalfOpen alone does not block.
    /// </summary>
    private static bool IsEntryAvailableLocked(ScopeEntry entry, DateTime now)
    {
        if (entry.UntilUtc > now) return false;
        if (entry.TrialOwner != null) return false;
        return true;
    }

    /// <summary>
    /// E.g. with 5 minutes and 24 hours as bounds, a 30 second hint becomes 5 minutes and a 2 day
    /// hint becomes 24 hours.
    /// </summary>
    private TimeSpan Clamp(TimeSpan span)
    {
        if (span < _minCooldown) return _minCooldown;
        if (span > _maxCooldown) return _maxCooldown;
        return span;
    }

    /// <summary>
    /// Called only by the lease; the names passed in are already trimmed.
    /// </summary>
    private void CompleteLeaseSuccess(string providerName, string? model, LlmCooldownScope scope, object owner)
    {
        lock (_gate)
        {
            if (scope == LlmCooldownScope.Provider)
            {
                // Only release if this lease is still the active trial owner
                if (_providerEntries.TryGetValue(providerName, out var entry) && entry.TrialOwner == owner)
                {
                    _providerEntries.Remove(providerName);
                }
            }
            else if (model != null)
            {
                var key = (providerName, model);
                if (_routeEntries.TryGetValue(key, out var entry) && entry.TrialOwner == owner)
                {
                    _routeEntries.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Re-imposes a cooldown when this lease still owns the entry and returns its duration together
    /// with the updated step count.
    /// </summary>
    private TimeSpan CompleteLeaseFailure(string providerName, string? model, LlmCooldownScope scope, object owner, LlmFailureCategory? category, TimeSpan? retryAfter, out int consecutiveFailures)
    {
        var now = _utcNow();

        lock (_gate)
        {
            ScopeEntry? entry = null;

            if (scope == LlmCooldownScope.Provider)
            {
                _providerEntries.TryGetValue(providerName, out entry);
            }
            else if (model != null)
            {
                _routeEntries.TryGetValue((providerName, model), out entry);
            }

            if (entry != null && entry.TrialOwner == owner)
            {
                // Release trial lease
                entry.TrialOwner = null;

                // Re-impose/immediate cooldown on failure with exponential backoff
                var requestedRetry = retryAfter ?? _minCooldown;
                var duration = ComputeNextDurationLocked(entry, requestedRetry, category);
                entry.UntilUtc = now + duration;
                entry.RecordedAtUtc = now;
                entry.Category = category ?? entry.Category;

                // Re-arm half-open gating so the next check also requires a fresh trial lease
                entry.PendingHalfOpen = true;

                consecutiveFailures = entry.ConsecutiveRefusalSteps;
                return duration;
            }

            // A superseded lease changes nothing; it reports zero steps and the clamped hint as
            // the duration passed to the failure callback.
            consecutiveFailures = 0;
            return Clamp(retryAfter ?? _minCooldown);
        }
    }

    /// <summary>
    /// Disposing without a result only frees the owner; PendingHalfOpen stays set, so the next
    /// acquire hands out a new trial.
    /// </summary>
    private void ReleaseLeaseAborted(string providerName, string? model, LlmCooldownScope scope, object owner)
    {
        lock (_gate)
        {
            ScopeEntry? entry = null;
            if (scope == LlmCooldownScope.Provider)
            {
                _providerEntries.TryGetValue(providerName, out entry);
            }
            else if (model != null)
            {
                _routeEntries.TryGetValue((providerName, model), out entry);
            }

            if (entry != null && entry.TrialOwner == owner)
            {
                entry.TrialOwner = null;
            }
        }
    }

    /// <summary>
    /// The cap applies to each dictionary separately and is checked only when a new key is about to
    /// be added.
    /// </summary>
    public const int MaxScopes = 4096;

    private static void EvictIfNeededLocked<TKey>(Dictionary<TKey, ScopeEntry> map, DateTime now) where TKey : notnull
    {
        // Below the cap nothing is scanned, so the cost of eviction is paid only on a full
        // dictionary.
        if (map.Count < MaxScopes)
            return;

        // First prefer removing keys that are already available (not cooling, not trial-in-flight)
        var evictableKeys = new List<TKey>();
        foreach (var kv in map)
        {
            var (key, e) = (kv.Key, kv.Value);
            // Unlike ClearExpired, this pass also removes expired entries that are still pending
            // half-open.
            if (e.UntilUtc <= now && e.TrialOwner == null)
            {
                evictableKeys.Add(key);
            }
        }
        foreach (var key in evictableKeys)
        {
            map.Remove(key);
        }

        if (map.Count < MaxScopes)
            return;

        // If still exceeding, pick the oldest recorded-at key without active ownership to remove
        var oldestKey = default(TKey);
        var oldestTime = DateTime.MaxValue;
        var found = false;

        foreach (var kv in map)
        {
            var (k, e) = (kv.Key, kv.Value);
            if (e.TrialOwner == null)
            {
                if (!found || e.RecordedAtUtc < oldestTime)
                {
                    oldestKey = k;
                    oldestTime = e.RecordedAtUtc;
                    found = true;
                }
            }
        }

        // If every entry holds a trial owner nothing is removed and the caller's insert still goes
        // ahead.
        if (found && oldestKey != null)
        {
            map.Remove(oldestKey);
        }
    }

    private sealed class ScopeEntry
    {
        /// <summary>
        /// Defaults to DateTime.MinValue for a new entry, which reads as not cooling until a window
        /// is written.
        /// </summary>
        public DateTime UntilUtc { get; set; }
        public DateTime RecordedAtUtc { get; set; }
        public string? Reason { get; set; }
        public LlmFailureCategory? Category { get; set; }
        /// <summary>
        /// Backoff ladder position, between 0 and 10; only ComputeNextDurationLocked advances it,
        /// and entries are removed rather than reset on success.
        /// </summary>
        public int ConsecutiveRefusalSteps { get; set; }
        /// <summary>
        /// Set whenever a window is imposed and cleared only by removing the entry, so an expired
        /// window still requires one trial.
        /// </summary>
        public bool PendingHalfOpen { get; set; }
        /// <summary>
        /// Non-null while a lease holds the trial; compared by reference against the lease's token.
        /// </summary>
        public object? TrialOwner { get; set; }
    }

    private sealed class RouteKeyComparer : IEqualityComparer<(string, string)>
    {
        public static readonly RouteKeyComparer Instance = new();

        /// <summary>
        /// Both parts compare ignoring case, matching the provider dictionary's comparer.
        /// </summary>
        public bool Equals((string, string) x, (string, string) y)
        {
            return string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((string, string) obj)
        {
            // Hashing with the same ignore-case comparer keeps equal keys in the same bucket, as
            // Dictionary and HashSet require.
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
        }
    }

    private sealed class RecoveryLease : ILlmCooldownRecoveryLease, IDisposable
    {
        private readonly LlmRouteCooldownState _state;
        private readonly LlmCooldownScope _scope;
        private readonly object _owner;
        private readonly Action<string, string, LlmCooldownScope, LlmFailureCategory?, TimeSpan?, int>? _onFailure;
        private readonly Action<string, string, LlmCooldownScope>? _onSuccess;
        /// <summary>
        /// 0 while open, 1 once any of success, failure or dispose has run.
        /// </summary>
        private int _completed;

        public string ProviderName { get; }
        public string? Model { get; }

        public RecoveryLease(LlmRouteCooldownState state, string providerName, string? model, LlmCooldownScope scope, object owner, Action<string, string, LlmCooldownScope, LlmFailureCategory?, TimeSpan?, int>? onFailure, Action<string, string, LlmCooldownScope>? onSuccess)
        {
            _state = state;
            ProviderName = providerName;
            Model = model;
            _scope = scope;
            _owner = owner;
            _onFailure = onFailure;
            _onSuccess = onSuccess;
        }

        public void ReportSuccess()
        {
            // Interlocked.Exchange lets only the first completion act, so a later Dispose after
            // ReportSuccess does nothing.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            _state.CompleteLeaseSuccess(ProviderName, Model, _scope, _owner);
            // The callback runs after the lock is released inside CompleteLeaseSuccess, so it may
            // call back into the state without deadlock; it receives the trimmed names.
            _onSuccess?.Invoke(ProviderName, Model!, _scope);
        }

        public void ReportFailure(LlmFailureCategory? category, TimeSpan? retryAfter = null)
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            // The duration and step count passed to the callback come from the state update, or
            // from the superseded-lease fallback.
            var duration = _state.CompleteLeaseFailure(ProviderName, Model, _scope, _owner, category, retryAfter, out var consecutiveFailures);
            _onFailure?.Invoke(ProviderName, Model!, _scope, category, duration, consecutiveFailures);
        }

        public void Dispose()
        {
            // Only frees the trial when neither ReportSuccess nor ReportFailure ran first, so a
            // using block around a reported lease is harmless.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            _state.ReleaseLeaseAborted(ProviderName, Model, _scope, _owner);
        }
    }
}
