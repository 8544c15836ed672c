using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Contract for storing app definitions, their records, event log, history and reports. Record
/// calls take an optional entityId, so one app can hold several record entities.
/// </summary>
public interface IVibeStore
{
    /// <summary>
    /// Intended to run before any other store call, so the backing storage exists first.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    Task SaveAppAsync(VibeAppDefinition app, CancellationToken ct = default);
    /// <summary>
    /// Unlike SaveAppAsync, this returns a migration report, because changing fields of an existing
    /// app can require adding, dropping, renaming or retyping stored columns.
    /// </summary>
    Task<VibeMigrationReport> UpdateAppAsync(VibeAppDefinition app, CancellationToken ct = default);
    /// <summary>
    /// The same update under the optimistic version check: it throws
    /// <see cref="InvalidOperationException"/> when the stored app's UpdatedUtc is no longer
    /// <paramref name="expectedUpdatedUtc"/>, and otherwise stamps the app with its new UpdatedUtc.
    /// </summary>
    Task<VibeMigrationReport> UpdateAppAsync(VibeAppDefinition app, DateTime expectedUpdatedUtc, CancellationToken ct = default);

    Task<VibeAppDefinition> GetAppAsync(string id, CancellationToken ct = default);
    Task<VibeAppDefinition> GetAppBySlugAsync(string slug, CancellationToken ct = default);
    Task<IReadOnlyList<VibeAppDefinition>> ListAppsAsync(CancellationToken ct = default);
    Task DeleteAppAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Lets callers check that a slug is free before saving, since apps can also be looked up by
    /// slug.
    /// </summary>
    Task<bool> SlugExistsAsync(string slug, CancellationToken ct = default);

    // ── Event log (automations + agent loops) ────────────────────────────────
    Task InsertNotificationsAsync(VibeAppDefinition app, IReadOnlyList<VibeNotification> notifications,
        CancellationToken ct = default);
    /// <summary>
    /// Returns at most 100 entries unless the caller passes another limit.
    /// </summary>
    Task<IReadOnlyList<VibeNotification>> ListNotificationsAsync(VibeAppDefinition app, bool unreadOnly = false,
        int limit = 100, CancellationToken ct = default);
    /// <summary>
    /// The ids argument is optional; callers should not read its null meaning from the name alone.
    /// </summary>
    Task MarkNotificationsReadAsync(VibeAppDefinition app, IReadOnlyCollection<string>? ids = null,
        CancellationToken ct = default);

    /// <summary>Restart-safe automation schedules: atomically reserves a fire key (e.g. "automationId@epochMinute").
    /// Returns false if that fire was already claimed.</summary>
    Task<bool> TryClaimAutomationFireAsync(VibeAppDefinition app, string fireKey, CancellationToken ct = default);

    /// <summary>
    /// The returned record is the stored version, which may differ from the one passed in.
    /// </summary>
    Task<VibeRecord> InsertRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default,
        string? entityId = null);
    Task UpdateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default,
        string? entityId = null);
    Task DeleteRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default,
        string? entityId = null);
    Task<VibeRecord> GetRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default,
        string? entityId = null);
    Task<IReadOnlyList<VibeRecord>> QueryRecordsAsync(VibeAppDefinition app, VibeQuery query,
        CancellationToken ct = default, string? entityId = null);
    /// <summary>
    /// The query is optional, so a count can be taken without building a filter.
    /// </summary>
    Task<int> CountRecordsAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default,
        string? entityId = null);

    /// <summary>Display titles for the given record ids of a reference field's target entity.</summary>
    Task<IReadOnlyDictionary<string, string>> ResolveReferenceTitlesAsync(VibeAppDefinition app,
        VibeAppSchema targetEntity, IReadOnlyCollection<string> recordIds, CancellationToken ct = default);

    // ── Record history ───────────────────────────────────────────────────────
    Task AppendHistoryAsync(VibeAppDefinition app, string recordId,
        IReadOnlyList<VibeRecordHistoryEntry> entries, CancellationToken ct = default, string? entityId = null);
    /// <summary>
    /// Entries are read per record and per entity, matching the keys used by AppendHistoryAsync.
    /// </summary>
    Task<IReadOnlyList<VibeRecordHistoryEntry>> GetHistoryAsync(VibeAppDefinition app, string recordId,
        CancellationToken ct = default, string? entityId = null);

    // ── Report views ─────────────────────────────────────────────────────────
    Task<VibeReportResult> ComputeReportAsync(VibeAppDefinition app, VibeAppSchema entity, VibeView view,
        CancellationToken ct = default);
}

/// <summary>
/// HTTP GET primitive used by web-enriched features.
/// </summary>
public interface IVibeWebFetcher
{
    /// <summary>
    /// Headers are optional; pass null when no extra request headers are needed.
    /// </summary>
    Task<VibeWebResponse> GetAsync(string url, IDictionary<string, string>? headers = null,
        CancellationToken ct = default);
}
