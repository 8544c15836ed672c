using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Record, CSV, automation, notification and report members take a loaded VibeAppDefinition rather
/// than an app id, so callers resolve the app first. Their optional entityId comes after ct, so
/// passing it positionally also needs ct, or use a named argument.
/// </summary>
public interface IVibeService
{
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates (or replaces) an app from a plain-English description by asking the
    /// configured assistant for a schema + workflows, then validates and normalizes
    /// the result. Falls back to the offline generator when the assistant is
    /// unconfigured or returns something the platform rejects.
    /// </summary>
    Task<VibeBuildResult> CreateAppFromTextAsync(
        string description,
        IReadOnlyList<SydeTor.Chat.ChatImageAttachment>? images = null,
        CancellationToken ct = default);

    /// <summary>
    /// Deterministic, offline generation for a known template (or an unrecognized
    /// description, which falls back to a generic schema). No assistant calls.
    /// </summary>
    Task<VibeBuildResult> CreateAppOfflineAsync(string description, CancellationToken ct = default);

    /// <summary>
    /// Unlike the record members, this takes the app by id. Images are optional, as in
    /// CreateAppFromTextAsync, and the result is a VibeBuildResult like creation.
    /// </summary>
    Task<VibeBuildResult> EditAppAsync(
        string appId,
        string changeRequest,
        IReadOnlyList<SydeTor.Chat.ChatImageAttachment>? images = null,
        CancellationToken ct = default);

    /// <summary>
    /// This returns the saved definition but no migration report. Schema changes that need additive
    /// or destructive classification have their own members below.
    /// </summary>
    Task<VibeAppDefinition> SaveAppAsync(VibeAppDefinition app, CancellationToken ct = default);

    /// <summary>
    /// Schema evolution (single-entity app shortcut): replaces the app's one entity schema with a new
    /// version after running the additive/destructive classifier.
    /// </summary>
    Task<(VibeAppDefinition App, VibeMigrationReport? Report)> UpdateAppSchemaAsync(
        string appId,
        VibeAppSchema newSchema,
        CancellationToken ct = default);

    /// <summary>
    /// Entity-scoped schema evolution (preferred for multi-entity apps). Replaces one entity's schema
    /// after the same additive/destructive classification, leaving sibling entities untouched.
    /// </summary>
    Task<(VibeAppDefinition App, VibeMigrationReport? Report)> UpdateEntitySchemaAsync(
        string appId,
        string entityId,
        VibeAppSchema newSchema,
        CancellationToken ct = default);

    /// <summary>
    /// No filter or paging parameter, so every app is returned in one list.
    /// </summary>
    Task<IReadOnlyList<VibeAppDefinition>> ListAppsAsync(CancellationToken ct = default);
    /// <summary>
    /// includeRecords defaults to true, so records are exported unless the caller passes false.
    /// </summary>
    Task<VibePackage> ExportPackageAsync(string appId, bool includeRecords = true, CancellationToken ct = default);
    /// <summary>
    /// approveImportedTools defaults to true, so imported tools come in approved unless the caller
    /// passes false. includeRecords also defaults to true, while newName and provenance are
    /// optional.
    /// </summary>
    Task<VibeBuildResult> ImportPackageAsync(VibePackage package, bool includeRecords = true, string? newName = null, bool approveImportedTools = true, VibeProvenance? provenance = null, CancellationToken ct = default);
    /// <summary>
    /// Same options and defaults as ImportPackageAsync, with the package given as JSON text instead
    /// of a VibePackage.
    /// </summary>
    Task<VibeBuildResult> ImportPackageJsonAsync(string packageJson, bool includeRecords = true, string? newName = null, bool approveImportedTools = true, VibeProvenance? provenance = null, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so check for null before passing it to members that require a
    /// definition.
    /// </summary>
    Task<VibeAppDefinition?> GetAppAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Nullable like GetAppAsync. The app has to be found by slug before any record-level call can
    /// use it.
    /// </summary>
    Task<VibeAppDefinition?> GetAppBySlugAsync(string slug, CancellationToken ct = default);
    /// <summary>
    /// No result is returned, so a caller cannot tell from this call whether an app with this id
    /// existed.
    /// </summary>
    Task DeleteAppAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Pinning takes the app id and a flag and returns nothing, so a missing app is not reported
    /// through the result.
    /// </summary>
    Task SetPinnedAsync(string id, bool pinned, CancellationToken ct = default);
    /// <summary>
    /// The bool result is the only outcome this signature reports. Approval is set separately from
    /// assistant exposure, which has its own member below.
    /// </summary>
    Task<bool> SetToolApprovalAsync(string appId, string toolName, bool approved, CancellationToken ct = default);

    /// <summary>
    /// Controls whether the app's secure Tools view exposes <paramref name="toolName"/> to the built-in chat
    /// assistant. Does not change whether the tool is callable via API or workflows.
    /// </summary>
    Task<bool> SetToolAssistantExposureAsync(string appId, string toolName, bool exposed, CancellationToken ct = default);
    /// <summary>
    /// The whole domain set is passed in one call rather than adding one host at a time. The bool
    /// result is the only outcome reported.
    /// </summary>
    Task<bool> SetAllowedWebDomainsAsync(string appId, IReadOnlyCollection<string> domains, CancellationToken ct = default);

    // --- Admin UI and automation ---

    /// <summary>Creates a record on a relational Vibe app after validation passes. Returns (success, validation, record).</summary>
    Task<(bool Success, VibeValidationResult Validation, VibeRecord? Record)> CreateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing record. Identity, version, is-open and created timestamps are preserved by
    /// the service. Server-side required/select validation mirrors CreateRecordAsync.
    /// </summary>
    Task<(bool Success, VibeValidationResult Validation)> UpdateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default);

    /// <summary>
    /// Deletes a record with conservative integrity enforcement. Destructive impact needs confirmation;
    /// blocked conflicts return Success=false with guidance instead of orphaning data.
    /// </summary>
    Task<VibeDeleteResult> DeleteRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null);

    /// <summary>Previews what deleting a record will remove or restrict.</summary>
    Task<VibeDeleteImpact> GetDeleteImpactAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null);

    /// <summary>Reads one current relational record with its canonical field data.</summary>
    Task<VibeRecord> GetRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null);

    /// <summary>Executes the NSA-bounded query AST against a relational app.</summary>
    Task<IReadOnlyList<VibeRecord>> QueryRecordsAsync(VibeAppDefinition app, VibeQuery query, CancellationToken ct = default, string? entityId = null);

    /// <summary>Count primitive used by dynamic list count affordances.</summary>
    Task<int> CountRecordsAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default, string? entityId = null);

    /// <summary>
    /// Lists lookup/type-ahead candidates from the app-declared reference entity (never Vibes internals).
    /// Returns <c>(id, displayTitle)</c> pairs honoring the referenced entity's titleField.
    /// </summary>
    Task<IReadOnlyList<(string Id, string Title)>> ListReferenceTargetsAsync(VibeAppDefinition app, string targetEntityId, string? search = null, int limit = 50, CancellationToken ct = default);

    /// <summary>Resolves display titles for the given record ids of the referenced entity, keyed by record id.</summary>
    Task<IReadOnlyDictionary<string, string>> ResolveReferenceTitlesAsync(VibeAppDefinition app, string targetEntityId, IReadOnlyCollection<string> recordIds, CancellationToken ct = default);

    /// <summary>Ordered history rows for a record (Admin UI detail; automation audit).</summary>
    Task<IReadOnlyList<VibeRecordHistoryEntry>> GetHistoryAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null);

    /// <summary>Parses and type-coerces CSV against the app schema without writing records.</summary>
    Task<VibeCsvImportPreview> PreviewCsvImportAsync(VibeAppDefinition app, string csvText, CancellationToken ct = default, string? entityId = null);

    /// <summary>
    /// Imports CSV rows as records. Per-row validation failures do not abort other rows; journals <c>csv_import</c>.
    /// </summary>
    Task<VibeCsvImportResult> ImportCsvAsync(VibeAppDefinition app, string csvText, IReadOnlyDictionary<int, string>? columnMap = null, CancellationToken ct = default, string? entityId = null);

    /// <summary>Exports query results as CSV (schema column order); count-only exports use a single aggregate row.</summary>
    Task<string> ExportCsvAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default, string? entityId = null);

    /// <summary>
    /// Relational automation engine. Evaluates the app's declared
    /// <see cref="VibeAutomationDefinition"/> set once:
    /// on-record-change automations query records modified since their per-
    /// automation watermark and, per matching record, write a "needs attention"
    /// notification and/or start the automation's declared workflow. On-
    /// schedule automations re-evaluate their declared query on every sweep.
    /// Changes are journaled (<c>automation_run</c>) and a notification (kind
    /// <c>automation</c>) names the app, automation, and processed record so a
    /// background owner can surface what ran. Safe to call repeatedly — the
    /// watermark guarantees idempotency.
    /// </summary>
    /// <param name="app">The app whose automations to evaluate.</param>
    /// <param name="ct">Cancellation.</param>
    Task<VibeAutomationRunResult> RunAutomationSweepAsync(VibeAppDefinition app, CancellationToken ct = default);

    /// <summary>Lists notifications, optionally only unread, most recent first.</summary>
    Task<IReadOnlyList<VibeNotification>> ListNotificationsAsync(VibeAppDefinition app, bool unreadOnly = false, int limit = 100, CancellationToken ct = default);

    /// <summary>Marks the given notifications (by id) or all of them as read.</summary>
    Task MarkNotificationsReadAsync(VibeAppDefinition app, IReadOnlyCollection<string>? ids = null, CancellationToken ct = default);

    /// <summary>
    /// Computes one declared dashboard metric or chart series for an app entity: a governed
    /// aggregate/group-by query evaluated by the storage engine over the same scoped record
    /// universe as every other Vibes query.
    /// </summary>
    Task<VibeReportResult> ComputeReportAsync(VibeAppDefinition app, string entityId, VibeView view, CancellationToken ct = default);
}
