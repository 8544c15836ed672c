/*
 * Blazor page that loads one app definition by its route slug through IVibeService and renders it.
 * Built-in hosts (game, launcher, calendar-weather, troubleshooter) get their own component; every
 * other app gets the record workflow: entity tabs, view tabs, search, saved and date filters, the
 * data chat, and a table, board, dashboard or report. OnParametersSetAsync parses the query
 * string, and LoadAppAsync picks the active entity and view. LoadRecordsAsync then rebuilds
 * _records, _refTitles and _report from the shared _search, _activeViewId and _activeEntity state.
 * Dialogs are flag-driven siblings of the page. Edits that change the definition go through
 * SaveAppAsync, after which _activeEntity is looked up again in the returned app.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Chat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;
using Vibes.App.Components.Shared;
using Vibes.App.Services;

namespace Vibes.App.Components.Pages
{
    /// <summary>
    /// The {Slug} route value feeds the Slug parameter. A new slug, or a new `?entity=` value in
    /// the URL, makes OnParametersSetAsync load everything again.
    /// </summary>
    [Route("/app/{Slug}")]
    public class AppView : ComponentBase
    {
        /// <summary>
        /// Compared with _loadedSlug on each parameter set, so an unchanged slug does not re-query
        /// the store.
        /// </summary>
        [Parameter]
        public string Slug { get; set; } = string.Empty;

        /// <summary>
        /// Used to read the current absolute URI for query parsing, and to return to the home page
        /// after the app is deleted.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = default!;
        /// <summary>
        /// Told about app changes (after an AI edit or a deletion) through NotifyAppsChanged,
        /// before this page reloads or navigates away.
        /// </summary>
        [Inject] private VibesUiState UiState { get; set; } = default!;
        /// <summary>
        /// Runs a single agent given the app id and agent id. RunAgentsAsync calls it once per
        /// agent, in order, on a background task.
        /// </summary>
        [Inject] private IVibeAgentRunner AgentRunner { get; set; } = default!;
        /// <summary>
        /// The one service the page uses for storage: apps, records, history, delete impact, CSV
        /// preview/import/export, notifications and the automation sweep.
        /// </summary>
        [Inject] private IVibeService Vibes { get; set; } = default!;

        /// <summary>
        /// Null before loading finishes and when no app matches the slug; the render then shows
        /// "App not found". It is replaced by the object returned from every save or reload.
        /// </summary>
        private VibeAppDefinition? _app;
        /// <summary>
        /// Filled only when the active view is a Report; LoadReportAsync resets it to null for
        /// every other view kind.
        /// </summary>
        private VibeReportResult? _report;
        /// <summary>
        /// Paired with _loadedEntityQuery: together they record which slug and entity filter the
        /// current data was loaded for, so a repeated parameter set is a no-op.
        /// </summary>
        private string? _loadedSlug;
        /// <summary>
        /// Set from the `?saved=` query value, or by ExportCsvAsync to say where the file went.
        /// ParseSavedBanner clears it on each parameter set.
        /// </summary>
        private string? _savedBanner;

        /// <summary>
        /// Starts as an empty schema rather than null, so render code and ActiveView can read Views
        /// and Fields before anything has loaded. It is replaced on load, on tab change and after
        /// each app save.
        /// </summary>
        private VibeAppSchema _activeEntity = new VibeAppSchema();

        /// <summary>
        /// Rows returned by the current query for the active entity. Its Count also feeds the
        /// delete-app text and the export banner.
        /// </summary>
        private List<VibeRecord> _records = new List<VibeRecord>();
        /// <summary>
        /// Maps a referenced record id to its display title. One map is shared by every reference
        /// field of the active entity and is rebuilt on each record load.
        /// </summary>
        private Dictionary<string, string> _refTitles = new Dictionary<string, string>();
        /// <summary>
        /// "all" is only a fallback id. If no view carries it, ActiveView falls back to the
        /// entity's first view.
        /// </summary>
        private string _activeViewId = "all";
        /// <summary>
        /// Search box text; committed on change, not per keystroke. A blank value is sent to the
        /// query as no search at all.
        /// </summary>
        private string _search = string.Empty;
        /// <summary>
        /// True from construction, so the first render shows "Loading…" until LoadAppAsync clears
        /// it in its finally block.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Log lines of the last agent in the most recent run, shown under "Last run" in the agents
        /// dialog.
        /// </summary>
        private List<string> _agentLog = new List<string>();
        /// <summary>
        /// Draft free-text answers, keyed by human-request id. They survive re-renders and are
        /// removed once the request is answered or dismissed.
        /// </summary>
        private readonly Dictionary<string, string> _humanResponses =
            new Dictionary<string, string>();
        /// <summary>
        /// Draft values for a request's requested fields: request id, then field key.
        /// SetHumanFieldValue creates each inner dictionary with case-insensitive keys.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _humanFieldResponses =
            new Dictionary<string, Dictionary<string, string>>();

        // Agents
        private bool _showAgents;
        /// <summary>
        /// Re-entrancy guard for RunAgentsAsync. It also disables every "Run now" button and shows
        /// a spinner on the header button and the note banner.
        /// </summary>
        private bool _agentBusy;
        /// <summary>
        /// Banner text for agent runs and human-request answers. While _agentBusy is true it
        /// renders as an in-progress banner without the ok style.
        /// </summary>
        private string? _agentNote;

        // Record dialog
        private bool _showRecordDialog;
        /// <summary>
        /// Null while creating a record; otherwise the id of the record being edited.
        /// LoadHistoryAsync compares against it to discard history that arrives for a different
        /// record.
        /// </summary>
        private string? _editingId;
        /// <summary>
        /// Form-level message. It comes from validation errors without a field, from save
        /// exceptions, or from delete failures that return no impact.
        /// </summary>
        private string? _formError;
        /// <summary>
        /// Set for the duration of SaveRecordAsync so a second click on Save returns early; it also
        /// disables the button.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Whether the history timeline in the record dialog is expanded. OpenNew and OpenEdit
        /// reset it to collapsed.
        /// </summary>
        private bool _showHistory;
        /// <summary>
        /// Field name to input string for the record dialog. It is readonly and cleared in place,
        /// then seeded with a value for every field of the active entity.
        /// </summary>
        private readonly Dictionary<string, string> _form = new Dictionary<string, string>();
        /// <summary>
        /// Validation messages keyed by field name. SaveRecordAsync replaces it with a new
        /// dictionary before each attempt, so old messages do not linger.
        /// </summary>
        private Dictionary<string, string> _fieldErrors = new Dictionary<string, string>();
        /// <summary>
        /// Change history of the edited record, stored newest first because LoadHistoryAsync
        /// reverses what the service returns.
        /// </summary>
        private List<VibeRecordHistoryEntry> _history = new List<VibeRecordHistoryEntry>();
        /// <summary>
        /// Up to the 100 notifications that RefreshNotificationsAsync last loaded.
        /// </summary>
        private List<VibeNotification> _notifications = new List<VibeNotification>();

        // Notifications
        private bool _showNotifications;
        /// <summary>
        /// Number of loaded notifications with no ReadUtc. It drives the "(n)" suffix on the Alerts
        /// button and the "Mark all read" button.
        /// </summary>
        private int _unreadCount;
        /// <summary>
        /// Summary of the last automation sweep that fired at least one rule, shown at the top of
        /// the notifications dialog.
        /// </summary>
        private string? _sweepNote;

        // CSV import / export
        private const long MaxCsvBytes = 20L * 1024 * 1024;
        /// <summary>
        /// Visibility of the CSV import dialog. OpenCsvImport resets all the other CSV fields
        /// whenever it is set true.
        /// </summary>
        private bool _showCsvImport;
        /// <summary>
        /// Raw CSV from the chosen file or the clipboard. The same text is sent to both the preview
        /// and the import.
        /// </summary>
        private string? _csvText;
        private string? _csvFileName;
        private string? _csvError;
        /// <summary>
        /// Parsed headers, sample rows and suggested mapping. The mapping table and the Import
        /// button only appear when Ok is true.
        /// </summary>
        private VibeCsvImportPreview? _csvPreview;
        /// <summary>
        /// CSV column index to target field name. SetCsvMap keeps it one-to-one, and a column with
        /// no entry is skipped on import.
        /// </summary>
        private Dictionary<int, string> _csvMap = new Dictionary<int, string>();
        private bool _csvImporting;
        private bool _csvExporting;
        /// <summary>
        /// Once non-null, the import dialog shows the result summary and a Done button instead of
        /// the picker.
        /// </summary>
        private VibeCsvImportResult? _csvResult;

        // Edit with AI
        private bool _showEditApp;
        /// <summary>
        /// Reference captured when the edit dialog renders the attach component. It stays null
        /// until then, hence the null-conditional calls on it.
        /// </summary>
        private VibeImageAttach? _editAttach;
        private string _editPrompt = string.Empty;
        /// <summary>
        /// Assumed true until the model picker reports its choice, so attachments are enabled by
        /// default.
        /// </summary>
        private bool _editModelSupportsVision = true;
        private bool _editing;
        private string? _editError;
        private string? _editNotice;
        /// <summary>
        /// Chooses ok or error styling for the _editNotice banner. ExportCsvAsync also sets it
        /// false to report an export failure.
        /// </summary>
        private bool _editNoticeOk = true;

        // Deletion
        private bool _confirmDeleteApp;
        /// <summary>
        /// The delete-impact dialog renders only when this flag is true and _deleteImpact is
        /// non-null.
        /// </summary>
        private bool _confirmDeleteRecord;
        /// <summary>
        /// Linked records affected by deleting the edited record, plus whether deletion is Allowed
        /// under the link rules.
        /// </summary>
        private VibeDeleteImpact? _deleteImpact;
        private string? _deleteError;
        /// <summary>
        /// Guards ConfirmDeleteRecordAsync against a double click and switches the button text to
        /// "Deleting…".
        /// </summary>
        private bool _deleting;

        // Null when the URL had no `?entity=` — the app's first entity is used (single-entity apps).
        private string? _requestedEntityId;
        /// <summary>
        /// The entity query value that the current data was loaded for; OnParametersSetAsync
        /// compares it case-insensitively with _requestedEntityId.
        /// </summary>
        private string? _loadedEntityQuery;

        /// <summary>
        /// Falls back twice: first to the view whose Id matches _activeViewId, then to the entity's
        /// first view, then to null when the entity has no views. For example, "all" with views
        /// [Board, Table], neither with id "all", resolves to Board.
        /// </summary>
        private VibeView? ActiveView => _activeEntity.Views.FirstOrDefault(v => v.Id == _activeViewId)
                                        ?? _activeEntity.Views.FirstOrDefault();

        // First date field on the active entity, preferring date columns whose name suggests a
        // deadline (due/deadline/expiry/end/close/…) — used to seed the view date-filter chips.
        private VibeField? FirstDateField
        {
            // Re-evaluated on each access, and read several times per render, so it rescans the
            // active entity's fields every time.
            get
            {
                // Only Date and DateTime fields qualify; a field of any other type is never
                // returned.
                var dateFields = _activeEntity.Fields
                    .Where(f => f.Type == VibeFieldType.Date || f.Type == VibeFieldType.DateTime)
                    .ToList();
                // Null turns off the date-preset picker, and also hides the filter row entirely
                // when the view has no saved filters.
                if (dateFields.Count == 0)
                    return null;
                // Matching is by substring, so "Due date" matches "due" and "Calendar day" matches
                // "end".
                string[] cues = { "due", "deadline", "expir", "renew", "warranty", "end", "close", "sla" };
                return dateFields.FirstOrDefault(f =>
                {
                    // Name and label are joined and lower-cased before matching. For fields
                    // "start_date"/"Start" and "due_on"/"Due", the first has no cue and the second
                    // matches "due", so the second is returned. When no field matches, the first
                    // date field is used.
                    var text = (f.Name + " " + f.Label).ToLowerInvariant();
                    return cues.Any(c => text.Contains(c));
                }) ?? dateFields[0];
            }
        }

        // --- Rendering --------------------------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing else renders while loading, including the open dialogs.
            if (_loading)
            {
                builder.AddMarkupContent(0, "<div class=\"vibe-loading\">Loading…</div>");
                return;
            }
            // Reached once loading has finished without a matching app, including when
            // LoadAppAsync threw and left _app null.
            if (_app is null)
            {
                builder.AddMarkupContent(1, "<div class=\"vibe-empty\"><div class=\"vibe-empty__icon\">🔍</div>\n        <h1>App not found</h1>\n        <a class=\"vibe-btn vibe-btn--primary\" href=\"/\">Back to your apps</a></div>");
                return;
            }

            // A non-null local handed to each render helper, so they do not re-check the nullable
            // field.
            var app = _app;
            builder.OpenElement(2, "div");
            // PageClass adds a game or host modifier; record apps get just "vibe-page " plus an
            // empty string.
            builder.AddAttribute(3, "class", "vibe-page " + PageClass);
            // Exposes the app's AccentColor as the --accent CSS custom property for everything
            // inside the page.
            builder.AddAttribute(4, "style", "--accent:" + app.AccentColor);
            RenderHeader(builder, app);
            RenderBanners(builder);
            RenderAppContent(builder, app);
            builder.CloseElement();

            // Each dialog is rendered after the page container under its own flag. Several can be
            // open at once, and a later one sits after the earlier ones in the markup.
            if (_showNotifications)
                RenderNotificationsDialog(builder);
            if (_showRecordDialog)
                RenderRecordDialog(builder, app);
            // Needs both the flag and a loaded impact. ExecuteDeleteAsync can set the flag without
            // an impact; the error then goes to the record form instead.
            if (_confirmDeleteRecord && _deleteImpact is not null)
                RenderDeleteImpactDialog(builder, _deleteImpact);
            if (_showCsvImport)
                RenderCsvImportDialog(builder);
            if (_showEditApp)
                RenderEditAppDialog(builder, app);
            if (_confirmDeleteApp)
                RenderDeleteAppDialog(builder, app);
            if (_showAgents)
                RenderAgentsDialog(builder, app);
        }

        /// <summary>
        /// Builds the app header. Add, Customize, Import and Export appear only for record-workflow
        /// apps, and Alerts only when HasAutomationSurface is true. Agents appears when the app
        /// defines any. Inside, Edit with AI and delete are present for every app.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            builder.OpenElement(5, "header");
            builder.AddAttribute(6, "class", "vibe-apphead");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "vibe-apphead__id");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "vibe-apphead__icon");
            builder.AddContent(11, app.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(12, " ");
            builder.OpenElement(13, "div");
            builder.OpenElement(14, "h1");
            builder.AddContent(15, app.Name);
            builder.CloseElement();
            builder.AddMarkupContent(16, " ");
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "vibe-muted");
            builder.AddContent(19, app.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, " ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "vibe-apphead__actions");
            // Host-style apps have no records, so the record buttons are left out for them.
            if (app.IsRecordWorkflow)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "vibe-btn vibe-btn--primary");
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
                builder.AddMarkupContent(26, "➕ Add ");
                // Uses the active entity's singular name, so on multi-entity apps the label
                // follows the selected tab.
                builder.AddContent(27, _activeEntity.EntityName);
                builder.CloseElement();
                builder.AddMarkupContent(28, " ");
                builder.OpenElement(29, "a");
                builder.AddAttribute(30, "class", "vibe-btn");
                builder.AddAttribute(31, "href", DesignerUrl);
                builder.AddMarkupContent(32, "🎛 Customize");
                builder.CloseElement();
                builder.AddMarkupContent(33, " ");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "class", "vibe-btn");
                builder.AddAttribute(36, "title", "Import records from a CSV spreadsheet");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCsvImport));
                builder.AddMarkupContent(38, "⬆ Import CSV");
                builder.CloseElement();
                builder.AddMarkupContent(39, " ");
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "vibe-btn");
                builder.AddAttribute(42, "title", "Export the current view as CSV for Excel");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvAsync));
                // Disabled while ExportCsvAsync is running; that method also returns early if
                // _csvExporting is already set.
                builder.AddAttribute(44, "disabled", _csvExporting);
                builder.AddContent(45, _csvExporting ? "Exporting…" : "⬇ Export CSV");
                builder.CloseElement();
                // HasAutomationSurface depends on notification state filled by
                // RefreshNotificationsAsync, so the button can appear only after that call
                // finishes.
                if (HasAutomationSurface)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "class", "vibe-btn");
                    builder.AddAttribute(48, "title", "Notifications from this app's automations — reminders, escalations, alerts");
                    builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNotificationsAsync));
                    builder.AddMarkupContent(50, "🔔 Alerts");
                    // Empty when nothing is unread; otherwise it renders, for example, " (3)".
                    builder.AddContent(51, _unreadCount > 0 ? $" ({_unreadCount})" : "");
                    builder.CloseElement();
                }
            }
            if (app.Agents.Count > 0)
            {
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "class", "vibe-btn");
                // The lambda only sets the flag. Blazor re-renders the component after an
                // EventCallback handler finishes, which opens the dialog.
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAgents = true));
                // The spinner tells the user that agents started at page load
                // (MaybeRunTriggersAsync) are still running.
                if (_agentBusy)
                    builder.AddMarkupContent(55, "<span class=\"vibe-spinner\"></span>");
                builder.OpenElement(56, "span");
                builder.AddMarkupContent(57, "⚡ Agents (");
                builder.AddContent(58, app.Agents.Count);
                builder.AddContent(59, ")");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(60, "a");
            builder.AddAttribute(61, "class", "vibe-btn");
            // Link to the "/internals" sub-route of the same slug.
            builder.AddAttribute(62, "href", "/app/" + app.Slug + "/internals");
            builder.AddMarkupContent(63, "🔬 Inside");
            builder.CloseElement();
            builder.AddMarkupContent(64, " ");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "vibe-btn");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditApp));
            builder.AddMarkupContent(68, "✨ Edit with AI");
            builder.CloseElement();
            builder.AddMarkupContent(69, " ");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "vibe-btn vibe-btn--danger-ghost");
            // Opens the confirmation dialog only; the app is removed by DeleteAppAsync.
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteApp = true));
            builder.AddMarkupContent(73, "🗑");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Four independent banners, each shown when its own state is set: saved, agent note,
        /// pending human requests, edit notice.
        /// </summary>
        private void RenderBanners(RenderTreeBuilder builder)
        {
            if (_savedBanner is not null)
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "vibe-alert vibe-alert--ok vibe-savedbanner");
                builder.AddMarkupContent(76, "✓ ");
                builder.AddContent(77, _savedBanner);
                builder.CloseElement();
            }
            if (_agentNote is not null)
            {
                builder.OpenElement(78, "div");
                // Loses the ok style while an agent run is in progress and gains a spinner.
                builder.AddAttribute(79, "class", "vibe-alert " + (_agentBusy ? "" : "vibe-alert--ok") + " vibe-savedbanner");
                if (_agentBusy)
                    builder.AddMarkupContent(80, "<span class=\"vibe-spinner\"></span>");
                builder.AddContent(81, _agentNote);
                builder.CloseElement();
            }
            // PendingHumanRequests is a computed property, so every reference here builds the
            // filtered list again.
            if (PendingHumanRequests.Count > 0)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "vibe-alert vibe-alert--warn vibe-savedbanner");
                builder.AddMarkupContent(84, "<strong>Agents need your answer.</strong> ");
                builder.OpenElement(85, "span");
                builder.AddContent(86, PendingHumanRequests.Count);
                builder.AddContent(87, " pending request");
                // Plural suffix: 1 gives "1 pending request", 2 gives "2 pending requests".
                builder.AddContent(88, PendingHumanRequests.Count == 1 ? "" : "s");
                builder.CloseElement();
                builder.AddMarkupContent(89, " ");
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "vibe-btn vibe-btn--sm");
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAgents = true));
                builder.AddContent(93, "Review");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Shows the outcome of Edit with AI, or an export failure; _editNoticeOk picks the ok
            // or error style and the check mark.
            if (_editNotice is not null)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "vibe-alert " + (_editNoticeOk ? "vibe-alert--ok" : "vibe-alert--error") + " vibe-savedbanner");
                builder.AddContent(96, _editNoticeOk ? "✓ " : "");
                builder.AddContent(97, _editNotice);
                builder.CloseElement();
            }
        }

        // Built-in hosts render their own component; everything else is a record workflow.
        private void RenderAppContent(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            // The flags are checked in this order and the first true one wins, so an app flagged
            // as both game and launcher renders as the game.
            if (app.IsArcadeGame)
            {
                builder.OpenComponent<VibeArcadeGame>(98);
                builder.AddComponentParameter(99, "App", app);
                builder.CloseComponent();
            }
            else if (app.IsAppLauncher)
            {
                builder.OpenComponent<InstalledAppsLauncher>(100);
                builder.AddComponentParameter(101, "App", app);
                builder.CloseComponent();
            }
            else if (app.IsCalendarWeather)
            {
                builder.OpenComponent<CalendarWeatherApp>(102);
                builder.AddComponentParameter(103, "App", app);
                builder.CloseComponent();
            }
            else if (app.IsSystemTroubleshooter)
            {
                builder.OpenComponent<SystemTroubleshooterApp>(104);
                builder.AddComponentParameter(105, "App", app);
                builder.CloseComponent();
            }
            else
            {
                RenderRecordWorkflow(builder, app);
            }
        }

        /// <summary>
        /// Renders the entity tabs, then the toolbar and filters, then the data chat, and finally
        /// either the empty state or the component for the active view kind.
        /// </summary>
        private void RenderRecordWorkflow(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            // Tabs are rendered only for multi-entity apps; a single-entity app goes straight to
            // the toolbar.
            if (app.IsMultiEntity)
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "vibe-entitytabs");
                foreach (var entity in app.Entities)
                {
                    builder.OpenElement(108, "button");
                    // The tab whose EntityId equals the active entity's gets the active class.
                    builder.AddAttribute(109, "class", "vibe-entitytab " + (entity.EntityId == _activeEntity.EntityId ? "vibe-entitytab--active" : ""));
                    // C# foreach gives each iteration its own variable, so each tab's lambda
                    // captures its own entity.
                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeEntityAsync(entity)));
                    builder.AddContent(111, entity.EntityNamePlural);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "vibe-toolbar");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "vibe-tabs");
            // One button per view of the active entity; clicking one re-queries through
            // ChangeView.
            foreach (var view in _activeEntity.Views)
            {
                builder.OpenElement(116, "button");
                builder.AddAttribute(117, "class", "vibe-tab " + (view.Id == _activeViewId ? "vibe-tab--active" : ""));
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeView(view.Id)));
                builder.AddContent(119, view.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(120, " ");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "vibe-search");
            builder.OpenElement(123, "input");
            builder.AddAttribute(124, "class", "vibe-input");
            builder.AddAttribute(125, "placeholder", "Search…");
            builder.AddAttribute(126, "value", BindConverter.FormatValue(_search));
            // CreateBinder on "onchange" commits when the input changes (blur or Enter), not per
            // keystroke. Each commit stores the text and runs a full re-query.
            builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, async (string? value) =>
            {
                _search = value ?? string.Empty;
                await LoadRecordsAsync();
            }, _search));
            // Marks "value" as the attribute this binder updates, so Blazor keeps the rendered
            // value in step with what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Shown only on Table or List views; see RenderViewFilters.
            RenderViewFilters(builder);

            // The data chat gets the same app, entity, view, search text, rows, titles and report
            // that the main view shows.
            builder.OpenComponent<VibeDataChat>(178);
            builder.AddComponentParameter(179, "App", app);
            builder.AddComponentParameter(180, "Entity", _activeEntity);
            builder.AddComponentParameter(181, "ActiveView", ActiveView);
            builder.AddComponentParameter(182, "Search", _search);
            builder.AddComponentParameter(183, "Records", (IReadOnlyList<VibeRecord>)_records);
            builder.AddComponentParameter(184, "RefTitles", (IReadOnlyDictionary<string, string>)_refTitles);
            builder.AddComponentParameter(185, "Report", _report);
            builder.CloseComponent();

            // Shown whenever the current query returns no rows, including when search or view
            // filters leave nothing out of existing records. The return skips the view components.
            if (_records.Count == 0)
            {
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "vibe-empty vibe-empty--inline");
                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "vibe-empty__icon");
                builder.AddContent(190, app.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(191, " ");
                builder.OpenElement(192, "h2");
                builder.AddContent(193, "No ");
                // Lower-cases the plural name for the sentence, e.g. "Tasks" becomes "No tasks
                // yet".
                builder.AddContent(194, _activeEntity.EntityNamePlural.ToLower());
                builder.AddContent(195, " yet");
                builder.CloseElement();
                builder.AddMarkupContent(196, " ");
                builder.OpenElement(197, "button");
                builder.AddAttribute(198, "class", "vibe-btn vibe-btn--primary");
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
                builder.AddContent(200, "Add your first ");
                builder.AddContent(201, _activeEntity.EntityName.ToLower());
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // A null ActiveView has a null Kind and falls into the default branch, which renders a
            // table.
            switch (ActiveView?.Kind)
            {
                case VibeViewKind.Board:
                    builder.OpenComponent<RecordBoard>(202);
                    builder.AddComponentParameter(203, "App", app);
                    builder.AddComponentParameter(204, "Entity", _activeEntity);
                    builder.AddComponentParameter(205, "Records", (IReadOnlyList<VibeRecord>)_records);
                    builder.AddComponentParameter(206, "RefTitles", (IReadOnlyDictionary<string, string>)_refTitles);
                    // ActiveView is non-null here because its Kind matched Board.
                    builder.AddComponentParameter(207, "GroupByField", ActiveView!.GroupByField);
                    builder.AddComponentParameter(208, "OnOpen", EventCallback.Factory.Create<VibeRecord>(this, OpenEdit));
                    builder.CloseComponent();
                    break;
                case VibeViewKind.Dashboard:
                    builder.OpenComponent<RecordDashboard>(209);
                    builder.AddComponentParameter(210, "App", app);
                    builder.AddComponentParameter(211, "Entity", _activeEntity);
                    builder.AddComponentParameter(212, "Records", (IReadOnlyList<VibeRecord>)_records);
                    builder.CloseComponent();
                    break;
                // Report views render from _report, which LoadReportAsync computes; they do not
                // use _records.
                case VibeViewKind.Report:
                    builder.OpenComponent<RecordReport>(213);
                    builder.AddComponentParameter(214, "App", app);
                    builder.AddComponentParameter(215, "Report", _report);
                    builder.CloseComponent();
                    break;
                // Covers Table, List and any other kind, plus the case with no active view.
                default:
                    builder.OpenComponent<RecordTable>(216);
                    builder.AddComponentParameter(217, "App", app);
                    builder.AddComponentParameter(218, "Entity", _activeEntity);
                    builder.AddComponentParameter(219, "Records", (IReadOnlyList<VibeRecord>)_records);
                    builder.AddComponentParameter(220, "RefTitles", (IReadOnlyDictionary<string, string>)_refTitles);
                    builder.AddComponentParameter(221, "OnOpen", EventCallback.Factory.Create<VibeRecord>(this, OpenEdit));
                    builder.CloseComponent();
                    break;
            }
        }

        // Saved filter chips plus the date-preset picker — only on table/list style views.
        private void RenderViewFilters(RenderTreeBuilder builder)
        {
            var view = ActiveView;
            if (view is null
                || (view.Filters.Count == 0 && FirstDateField is null)
                || view.Kind is not (VibeViewKind.Table or VibeViewKind.List))
                return;

            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "vibe-viewfilters");
            if (view.Filters.Count > 0)
            {
                builder.AddMarkupContent(130, "<span class=\"vibe-viewfilters__label\">Filtered:</span>");
                // One chip per saved filter, each with a remove button that saves the app and
                // re-queries.
                foreach (var filter in view.Filters)
                {
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "vibe-viewfilters__chip");
                    builder.AddAttribute(133, "title", "Saved filter on this view");
                    builder.AddContent(134, DescribeViewFilter(filter));
                    builder.AddMarkupContent(135, " ");
                    builder.OpenElement(136, "button");
                    builder.AddAttribute(137, "class", "vibe-viewfilters__remove");
                    builder.AddAttribute(138, "title", "Remove this filter");
                    // Each chip's lambda captures its own filter, which RemoveViewFilterAsync then
                    // removes from the view.
                    builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveViewFilterAsync(filter)));
                    builder.AddMarkupContent(140, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            var dateField = FirstDateField;
            if (dateField is not null)
            {
                // The select always renders with an empty value, so it returns to its placeholder
                // option after each pick.
                builder.OpenElement(141, "select");
                builder.AddAttribute(142, "class", "vibe-input vibe-viewfilters__add");
                builder.AddAttribute(143, "value", "");
                // Passes the chosen option's value string (e.g. "next30") to
                // AddDateFilterPresetAsync. The empty placeholder value is ignored there.
                builder.AddAttribute(144, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AddDateFilterPresetAsync(e.Value?.ToString())));
                builder.OpenElement(145, "option");
                builder.AddAttribute(146, "value");
                // The placeholder names the date field the presets will target, as chosen by
                // FirstDateField.
                builder.AddContent(147, "+ date filter (");
                builder.AddContent(148, dateField.Label);
                builder.AddMarkupContent(149, ")…");
                builder.CloseElement();
                builder.AddMarkupContent(150, " ");
                builder.OpenElement(151, "option");
                builder.AddAttribute(152, "value", "overdue");
                builder.AddContent(153, "Overdue (before today)");
                builder.CloseElement();
                builder.AddMarkupContent(154, " ");
                builder.OpenElement(155, "option");
                builder.AddAttribute(156, "value", "today");
                builder.AddContent(157, "Due today");
                builder.CloseElement();
                builder.AddMarkupContent(158, " ");
                builder.OpenElement(159, "option");
                builder.AddAttribute(160, "value", "week");
                builder.AddContent(161, "Due this week");
                builder.CloseElement();
                builder.AddMarkupContent(162, " ");
                builder.OpenElement(163, "option");
                builder.AddAttribute(164, "value", "next7");
                builder.AddContent(165, "Next 7 days");
                builder.CloseElement();
                builder.AddMarkupContent(166, " ");
                builder.OpenElement(167, "option");
                builder.AddAttribute(168, "value", "next30");
                builder.AddContent(169, "Next 30 days");
                builder.CloseElement();
                builder.AddMarkupContent(170, " ");
                builder.OpenElement(171, "option");
                builder.AddAttribute(172, "value", "next90");
                builder.AddContent(173, "Next 90 days");
                builder.CloseElement();
                builder.AddMarkupContent(174, " ");
                builder.OpenElement(175, "option");
                builder.AddAttribute(176, "value", "past");
                builder.AddContent(177, "Past dates");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Clicking the overlay closes the dialog. The dialog itself stops click propagation, so
        /// clicks inside it do not reach the overlay.
        /// </summary>
        private void RenderNotificationsDialog(RenderTreeBuilder builder)
        {
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "vibe-overlay");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNotifications = false));
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "vibe-dialog");
            builder.AddEventStopPropagationAttribute(227, "onclick", true);
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "vibe-dialog__head");
            builder.AddMarkupContent(230, "<h2>🔔 Notifications</h2> ");
            builder.OpenElement(231, "button");
            builder.AddAttribute(232, "class", "vibe-iconbtn");
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNotifications = false));
            builder.AddMarkupContent(234, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(235, " ");

            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "vibe-dialog__body");
            // Present only after a sweep in this page session fired at least one rule.
            if (_sweepNote is not null)
            {
                builder.OpenElement(238, "div");
                builder.AddAttribute(239, "class", "vibe-muted");
                builder.AddAttribute(240, "style", "margin-bottom:.5rem");
                builder.AddContent(241, "Today's check: ");
                builder.AddContent(242, _sweepNote);
                builder.CloseElement();
            }
            if (_notifications.Count == 0)
            {
                builder.AddMarkupContent(243, "<p class=\"vibe-muted\">Nothing yet — automations write their reminders, escalations, and alerts here. Set them up under 🎛 Customize.</p>");
            }
            else
            {
                builder.OpenElement(244, "ol");
                builder.AddAttribute(245, "class", "vibe-timeline");
                foreach (var note in _notifications)
                {
                    builder.OpenElement(246, "li");
                    builder.AddAttribute(247, "class", "vibe-timeline__item");
                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "vibe-timeline__dot");
                    // A null style value leaves the attribute off, so only failed notifications
                    // get the red dot.
                    builder.AddAttribute(250, "style", note.Success ? null : "background:#dc2626");
                    builder.CloseElement();
                    builder.AddMarkupContent(251, " ");
                    builder.OpenElement(252, "div");
                    builder.AddAttribute(253, "class", "vibe-timeline__body");
                    // Read notifications are dimmed and unread ones bold, both decided by whether
                    // ReadUtc is null.
                    builder.AddAttribute(254, "style", note.ReadUtc is null ? null : "opacity:.65");
                    builder.OpenElement(255, "div");
                    builder.AddAttribute(256, "style", note.ReadUtc is null ? "font-weight:600" : null);
                    builder.AddContent(257, note.Success ? "" : "⚠ ");
                    builder.AddContent(258, note.Message);
                    builder.CloseElement();
                    builder.AddMarkupContent(259, " ");
                    builder.OpenElement(260, "div");
                    builder.AddAttribute(261, "class", "vibe-muted");
                    builder.AddContent(262, note.RuleName);
                    builder.AddMarkupContent(263, " · ");
                    // CreatedUtc is converted to local time and shown with the "g" format (short
                    // date and short time).
                    builder.AddContent(264, note.CreatedUtc.ToLocalTime().ToString("g"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(265, " ");

            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(268, "<span class=\"vibe-spacer\"></span>");
            // The button is offered only when something is unread.
            if (_unreadCount > 0)
            {
                builder.OpenElement(269, "button");
                builder.AddAttribute(270, "class", "vibe-btn");
                builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAllNotificationsReadAsync));
                builder.AddContent(272, "Mark all read");
                builder.CloseElement();
            }
            builder.OpenElement(273, "button");
            builder.AddAttribute(274, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNotifications = false));
            builder.AddContent(276, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// One dialog serves both create and edit; _editingId chooses the title, and whether
        /// history and Delete appear.
        /// </summary>
        private void RenderRecordDialog(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "vibe-overlay");
            builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecordDialog));
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "vibe-dialog");
            builder.AddEventStopPropagationAttribute(282, "onclick", true);
            builder.OpenElement(283, "div");
            builder.AddAttribute(284, "class", "vibe-dialog__head");
            builder.OpenElement(285, "h2");
            // "New Task" when _editingId is null, otherwise "Edit Task", using the entity's
            // singular name.
            builder.AddContent(286, _editingId is null ? "New " + _activeEntity.EntityName : "Edit " + _activeEntity.EntityName);
            builder.CloseElement();
            builder.AddMarkupContent(287, " ");
            builder.OpenElement(288, "button");
            builder.AddAttribute(289, "class", "vibe-iconbtn");
            builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecordDialog));
            builder.AddMarkupContent(291, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(292, " ");

            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "vibe-dialog__body");
            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "vibe-formgrid");
            // ResolveFormFields decides which fields appear and at what width; the tuple's third
            // item is not used here.
            foreach (var (field, width, _) in _activeEntity.ResolveFormFields())
            {
                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "vibe-formcell " + (width == VibeFieldWidth.Half ? "vibe-formcell--half" : ""));
                builder.OpenComponent<DynamicFieldInput>(299);
                builder.AddComponentParameter(300, "App", app);
                builder.AddComponentParameter(301, "Field", field);
                // Reads the draft from _form; ValueChanged writes each edit back through SetForm,
                // keyed by field name.
                builder.AddComponentParameter(302, "Value", GetForm(field.Name));
                builder.AddComponentParameter(303, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetForm(field.Name, v)));
                builder.AddComponentParameter(304, "Error", GetFieldError(field.Name));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_formError is not null)
            {
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "vibe-alert vibe-alert--error");
                builder.AddContent(307, _formError);
                builder.CloseElement();
            }
            // New records have no history, so the section appears only when editing.
            if (_editingId is not null)
                RenderRecordHistory(builder);
            builder.CloseElement();
            // The sequence numbers skip the block that RenderRecordHistory uses in between, so
            // each source position keeps its own distinct number in the same builder.
            builder.AddMarkupContent(347, " ");

            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "class", "vibe-dialog__foot");
            // Delete is offered only for existing records; it first checks linked records through
            // DeleteRecordAsync.
            if (_editingId is not null)
            {
                builder.OpenElement(350, "button");
                builder.AddAttribute(351, "class", "vibe-btn vibe-btn--danger-ghost");
                builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRecordAsync));
                builder.AddContent(353, "Delete");
                builder.CloseElement();
            }
            builder.AddMarkupContent(354, "<span class=\"vibe-spacer\"></span> ");
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "vibe-btn");
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecordDialog));
            builder.AddContent(358, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(359, " ");
            builder.OpenElement(360, "button");
            builder.AddAttribute(361, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRecordAsync));
            // Disabled while a save is running, matching the early return in SaveRecordAsync.
            builder.AddAttribute(363, "disabled", _saving);
            builder.AddContent(364, _saving ? "Saving…" : "Save");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A toggle header with a count pill, then, when expanded, either an empty note or a
        /// timeline with one entry per change.
        /// </summary>
        private void RenderRecordHistory(RenderTreeBuilder builder)
        {
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "vibe-history");
            builder.OpenElement(310, "button");
            builder.AddAttribute(311, "class", "vibe-history__toggle");
            builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
            builder.AddMarkupContent(313, "<span>🕒 History</span>");
            // OpenEdit starts loading history before the panel is expanded, so the count can show
            // while it is still collapsed.
            if (_history.Count > 0)
            {
                builder.OpenElement(314, "span");
                builder.AddAttribute(315, "class", "vibe-pill");
                builder.AddContent(316, _history.Count);
                builder.CloseElement();
            }
            builder.OpenElement(317, "span");
            builder.AddAttribute(318, "class", "vibe-history__chev");
            builder.AddContent(319, _showHistory ? "▾" : "▸");
            builder.CloseElement();
            builder.CloseElement();
            if (_showHistory)
            {
                if (_history.Count == 0)
                {
                    builder.AddMarkupContent(320, "<p class=\"vibe-muted vibe-history__empty\">No changes recorded yet.</p>");
                }
                else
                {
                    builder.OpenElement(321, "ol");
                    builder.AddAttribute(322, "class", "vibe-timeline");
                    foreach (var entry in _history)
                    {
                        builder.OpenElement(323, "li");
                        builder.AddAttribute(324, "class", "vibe-timeline__item");
                        builder.AddMarkupContent(325, "<div class=\"vibe-timeline__dot\"></div> ");
                        builder.OpenElement(326, "div");
                        builder.AddAttribute(327, "class", "vibe-timeline__body");
                        // A Created entry has no field change; every other entry shows the field
                        // label with its old and new display values.
                        if (entry.Kind == VibeHistoryKind.Created)
                        {
                            builder.AddMarkupContent(328, "<span class=\"vibe-timeline__what\">Created</span>");
                        }
                        else
                        {
                            builder.OpenElement(329, "span");
                            builder.AddAttribute(330, "class", "vibe-timeline__what");
                            builder.OpenElement(331, "strong");
                            builder.AddContent(332, entry.FieldLabel);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(333, " ");
                            builder.OpenElement(334, "span");
                            builder.AddAttribute(335, "class", "vibe-timeline__change");
                            builder.OpenElement(336, "span");
                            builder.AddAttribute(337, "class", "vibe-timeline__old");
                            // An empty old or new value shows as an em dash, so clearing a field
                            // reads "Status X → —".
                            builder.AddContent(338, string.IsNullOrEmpty(entry.OldDisplay) ? "—" : entry.OldDisplay);
                            builder.CloseElement();
                            builder.AddMarkupContent(339, " ");
                            builder.AddMarkupContent(340, "<span class=\"vibe-timeline__arrow\">→</span> ");
                            builder.OpenElement(341, "span");
                            builder.AddAttribute(342, "class", "vibe-timeline__new");
                            builder.AddContent(343, string.IsNullOrEmpty(entry.NewDisplay) ? "—" : entry.NewDisplay);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.OpenElement(344, "span");
                        builder.AddAttribute(345, "class", "vibe-timeline__when vibe-muted");
                        builder.AddContent(346, entry.Utc.ToLocalTime().ToString("g"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Impact.Allowed switches the wording, the footer and the confirm button between "delete
        /// with consequences" and "blocked".
        /// </summary>
        private void RenderDeleteImpactDialog(RenderTreeBuilder builder, VibeDeleteImpact impact)
        {
            builder.OpenElement(365, "div");
            builder.AddAttribute(366, "class", "vibe-overlay");
            builder.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteRecord));
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "vibe-dialog vibe-dialog--sm");
            builder.AddEventStopPropagationAttribute(370, "onclick", true);
            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "vibe-dialog__head");
            builder.OpenElement(373, "h2");
            // The heading reads "Delete this Task?" when allowed and "Can't delete this Task" when
            // blocked, using the singular entity name.
            builder.AddContent(374, impact.Allowed
                ? "Delete this " + _activeEntity.EntityName + "?"
                : "Can't delete this " + _activeEntity.EntityName);
            builder.CloseElement();
            builder.AddMarkupContent(375, " ");
            builder.OpenElement(376, "button");
            builder.AddAttribute(377, "class", "vibe-iconbtn");
            builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteRecord));
            builder.AddMarkupContent(379, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(380, " ");

            builder.OpenElement(381, "div");
            builder.AddAttribute(382, "class", "vibe-dialog__body");
            builder.OpenElement(383, "p");
            builder.AddContent(384, impact.Allowed
                ? "Other records link to it — deleting it also does the following:"
                : "Other records still link to it:");
            builder.CloseElement();
            builder.AddMarkupContent(385, " ");
            builder.OpenElement(386, "ul");
            // Each item describes itself through Describe(); the page does not format impact
            // items.
            foreach (var item in impact.Items)
            {
                builder.OpenElement(387, "li");
                builder.AddContent(388, item.Describe());
                builder.CloseElement();
            }
            builder.CloseElement();
            // For a blocked delete the dialog explains the way out and links to the designer for
            // the active entity.
            if (!impact.Allowed)
            {
                builder.OpenElement(389, "p");
                builder.AddAttribute(390, "class", "vibe-muted");
                builder.AddMarkupContent(391, "Reassign or delete those records first, or change the link's “when deleted” rule in the form designer (");
                builder.OpenElement(392, "a");
                builder.AddAttribute(393, "href", DesignerUrl);
                builder.AddContent(394, "Customize");
                builder.CloseElement();
                builder.AddMarkupContent(395, ").");
                builder.CloseElement();
            }
            // Filled by ExecuteDeleteAsync when the service refuses or the call throws after the
            // user confirms.
            if (_deleteError is not null)
            {
                builder.OpenElement(396, "div");
                builder.AddAttribute(397, "class", "vibe-alert vibe-alert--error");
                builder.AddContent(398, _deleteError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(399, " ");

            builder.OpenElement(400, "div");
            builder.AddAttribute(401, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(402, "<span class=\"vibe-spacer\"></span> ");
            builder.OpenElement(403, "button");
            builder.AddAttribute(404, "class", "vibe-btn");
            builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteRecord));
            builder.AddContent(406, impact.Allowed ? "Cancel" : "Close");
            builder.CloseElement();
            // The confirm button is omitted when the delete is blocked, leaving only Close.
            if (impact.Allowed)
            {
                builder.OpenElement(407, "button");
                builder.AddAttribute(408, "class", "vibe-btn vibe-btn--danger");
                builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteRecordAsync));
                builder.AddContent(410, _deleting ? "Deleting…" : "Delete anyway");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The body shows the picker and mapping until an import result exists, then the result;
        /// the footer switches from Cancel/Import to Done the same way.
        /// </summary>
        private void RenderCsvImportDialog(RenderTreeBuilder builder)
        {
            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "vibe-overlay");
            builder.AddAttribute(413, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCsvImport));
            builder.OpenElement(414, "div");
            builder.AddAttribute(415, "class", "vibe-dialog vibe-dialog--wide");
            builder.AddEventStopPropagationAttribute(416, "onclick", true);
            builder.OpenElement(417, "div");
            builder.AddAttribute(418, "class", "vibe-dialog__head");
            builder.OpenElement(419, "h2");
            builder.AddContent(420, "Import CSV into ");
            builder.AddContent(421, _activeEntity.EntityNamePlural);
            builder.CloseElement();
            builder.AddMarkupContent(422, " ");
            builder.OpenElement(423, "button");
            builder.AddAttribute(424, "class", "vibe-iconbtn");
            builder.AddAttribute(425, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCsvImport));
            builder.AddMarkupContent(426, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(427, " ");

            builder.OpenElement(428, "div");
            builder.AddAttribute(429, "class", "vibe-dialog__body");
            // _csvResult is reset only by OpenCsvImport, so reopening the dialog starts again from
            // the picker.
            if (_csvResult is null)
                RenderCsvPicker(builder);
            else
                RenderCsvResult(builder, _csvResult);
            builder.CloseElement();
            builder.AddMarkupContent(501, " ");

            builder.OpenElement(502, "div");
            builder.AddAttribute(503, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(504, "<span class=\"vibe-spacer\"></span>");
            if (_csvResult is null)
            {
                builder.OpenElement(505, "button");
                builder.AddAttribute(506, "class", "vibe-btn");
                builder.AddAttribute(507, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCsvImport));
                builder.AddAttribute(508, "disabled", _csvImporting);
                builder.AddContent(509, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(510, " ");
                builder.OpenElement(511, "button");
                builder.AddAttribute(512, "class", "vibe-btn vibe-btn--primary");
                builder.AddAttribute(513, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunCsvImportAsync));
                // Import stays disabled while an import runs, until a preview parses Ok, and while
                // every column is set to skip.
                builder.AddAttribute(514, "disabled", _csvImporting || _csvPreview is not { Ok: true } || _csvMap.Count == 0);
                builder.AddContent(515, _csvImporting ? "Importing…" : "Import");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(516, "button");
                builder.AddAttribute(517, "class", "vibe-btn vibe-btn--primary");
                builder.AddAttribute(518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCsvImport));
                builder.AddContent(519, "Done");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the file picker, the paste button and any error, then the mapping table once a
        /// preview parses Ok.
        /// </summary>
        private void RenderCsvPicker(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(430, "<p class=\"vibe-muted\">Bring in an existing spreadsheet: pick a .csv file (the first row must be column headers) or paste CSV text. You can change which column goes into which field before importing.</p> ");
            builder.OpenElement(431, "div");
            builder.AddAttribute(432, "class", "vibe-csvpick");
            builder.OpenComponent<InputFile>(433);
            // InputFile raises OnChange with the chosen file; accept only narrows the browser's
            // picker.
            builder.AddComponentParameter(434, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnCsvFileSelected));
            builder.AddComponentParameter(435, "accept", ".csv,.txt,text/csv");
            builder.AddComponentParameter(436, "disabled", _csvImporting);
            builder.CloseComponent();
            builder.AddMarkupContent(437, " ");
            builder.OpenElement(438, "button");
            builder.AddAttribute(439, "class", "vibe-btn vibe-btn--sm");
            builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteCsvAsync));
            builder.AddAttribute(441, "disabled", _csvImporting);
            builder.AddMarkupContent(442, "📋 Paste CSV from clipboard");
            builder.CloseElement();
            if (_csvFileName is not null)
            {
                builder.OpenElement(443, "span");
                builder.AddAttribute(444, "class", "vibe-muted");
                builder.AddContent(445, _csvFileName);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_csvError is not null)
            {
                builder.OpenElement(446, "div");
                builder.AddAttribute(447, "class", "vibe-alert vibe-alert--error");
                builder.AddContent(448, _csvError);
                builder.CloseElement();
            }
            // Binds preview only when it is non-null with Ok true; otherwise the mapping table is
            // left out.
            if (_csvPreview is not { Ok: true } preview)
                return;

            builder.OpenElement(449, "p");
            builder.AddAttribute(450, "class", "vibe-muted");
            builder.AddMarkupContent(451, "Found ");
            builder.OpenElement(452, "strong");
            builder.AddContent(453, preview.DataRowCount);
            builder.CloseElement();
            builder.AddContent(454, " row");
            builder.AddContent(455, preview.DataRowCount == 1 ? "" : "s");
            builder.AddMarkupContent(456, ". Each row becomes one ");
            builder.AddContent(457, _activeEntity.EntityName.ToLower());
            builder.AddMarkupContent(458, " and is checked like a hand-entered record.");
            builder.CloseElement();
            builder.AddMarkupContent(459, " ");
            builder.OpenElement(460, "div");
            builder.AddAttribute(461, "class", "vibe-csvmap");
            builder.OpenElement(462, "table");
            builder.AddAttribute(463, "class", "vibe-csvmap__table");
            builder.AddMarkupContent(464, "<thead><tr><th>CSV column</th><th>Example values</th><th>Imports into</th></tr></thead> ");
            builder.OpenElement(465, "tbody");
            // The loop variable is copied into col because a for-loop variable is shared across
            // iterations; without the copy, every onchange lambda would see the final value of i.
            for (int i = 0; i < preview.Headers.Count; i++)
            {
                int col = i;
                builder.OpenElement(466, "tr");
                builder.OpenElement(467, "td");
                builder.OpenElement(468, "strong");
                builder.AddContent(469, preview.Headers[col]);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(470, " ");
                builder.OpenElement(471, "td");
                builder.AddAttribute(472, "class", "vibe-muted");
                builder.AddContent(473, CsvSample(col));
                builder.CloseElement();
                builder.AddMarkupContent(474, " ");
                builder.OpenElement(475, "td");
                builder.OpenElement(476, "select");
                builder.AddAttribute(477, "class", "vibe-input");
                // Shows the mapped field name, or "" for skip, which selects the first option.
                builder.AddAttribute(478, "value", _csvMap.TryGetValue(col, out var mapped) ? mapped : "");
                builder.AddAttribute(479, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCsvMap(col, e.Value?.ToString())));
                builder.OpenElement(480, "option");
                builder.AddAttribute(481, "value");
                builder.AddContent(482, "(skip this column)");
                builder.CloseElement();
                // Only stored fields are offered as import targets.
                foreach (var field in _activeEntity.Fields.Where(f => f.IsStored))
                {
                    builder.OpenElement(483, "option");
                    builder.AddAttribute(484, "value", field.Name);
                    // A blank label falls back to the field name, so every option has visible
                    // text.
                    builder.AddContent(485, string.IsNullOrWhiteSpace(field.Label) ? field.Name : field.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The alert is ok-styled only when the import succeeded with zero failed rows; otherwise
        /// it uses warn style.
        /// </summary>
        private void RenderCsvResult(RenderTreeBuilder builder, VibeCsvImportResult result)
        {
            builder.OpenElement(486, "div");
            builder.AddAttribute(487, "class", "vibe-alert " + (result.Failed == 0 && result.Ok ? "vibe-alert--ok" : "vibe-alert--warn"));
            builder.AddContent(488, result.Summary);
            builder.CloseElement();
            // Without row errors only the summary shows.
            if (result.RowErrors.Count == 0)
                return;

            builder.AddMarkupContent(489, "<p class=\"vibe-muted\">These rows were NOT imported — fix them in the spreadsheet and import just those rows again:</p> ");
            builder.OpenElement(490, "div");
            builder.AddAttribute(491, "class", "vibe-csverrors");
            foreach (var rowError in result.RowErrors)
            {
                builder.OpenElement(492, "div");
                builder.AddAttribute(493, "class", "vibe-csverrors__line");
                builder.OpenElement(494, "strong");
                builder.AddContent(495, "Row ");
                builder.AddContent(496, rowError.Row);
                builder.AddContent(497, ":");
                builder.CloseElement();
                builder.AddContent(498, " ");
                builder.AddContent(499, rowError.Message);
                builder.CloseElement();
            }
            // RowErrorsTruncated means the service returned fewer errors than there were failed
            // rows; the page just adds a note.
            if (result.RowErrorsTruncated)
                builder.AddMarkupContent(500, "<div class=\"vibe-muted\">…more failed rows not shown.</div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the help text, the model picker, the prompt textarea inside the image-attach
        /// component, and Cancel/Apply. Inputs are disabled while _editing is true.
        /// </summary>
        private void RenderEditAppDialog(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            builder.OpenElement(520, "div");
            builder.AddAttribute(521, "class", "vibe-overlay");
            builder.AddAttribute(522, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditApp));
            builder.OpenElement(523, "div");
            builder.AddAttribute(524, "class", "vibe-dialog vibe-dialog--wide");
            builder.AddEventStopPropagationAttribute(525, "onclick", true);
            builder.OpenElement(526, "div");
            builder.AddAttribute(527, "class", "vibe-dialog__head");
            builder.OpenElement(528, "h2");
            builder.AddMarkupContent(529, "Edit “");
            builder.AddContent(530, app.Name);
            builder.AddMarkupContent(531, "” with AI");
            builder.CloseElement();
            builder.AddMarkupContent(532, " ");
            builder.OpenElement(533, "button");
            builder.AddAttribute(534, "class", "vibe-iconbtn");
            builder.AddAttribute(535, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditApp));
            builder.AddMarkupContent(536, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(537, " ");

            builder.OpenElement(538, "div");
            builder.AddAttribute(539, "class", "vibe-dialog__body");
            builder.OpenElement(540, "p");
            builder.AddAttribute(541, "class", "vibe-muted");
            builder.AddContent(542, EditHelpText);
            builder.CloseElement();
            builder.AddMarkupContent(543, " ");
            builder.OpenElement(544, "div");
            builder.AddAttribute(545, "class", "vibe-builder__modelrow");
            builder.AddMarkupContent(546, "<span class=\"vibe-muted\">Model:</span> ");
            builder.OpenComponent<VibeModelPicker>(547);
            // The picker reports its resolved model through OnChoiceResolved, which sets whether
            // images can be attached.
            builder.AddComponentParameter(548, "FunctionType", "vibe-builder");
            builder.AddComponentParameter(549, "SeedPrompt", EditPlaceholder);
            builder.AddComponentParameter(550, "PreferVision", true);
            builder.AddComponentParameter(551, "Disabled", _editing);
            builder.AddComponentParameter(552, "OnChoiceResolved", EventCallback.Factory.Create<ChatModelChoice>(this, OnEditModelChoiceResolved));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(553, " ");
            builder.OpenComponent<VibeImageAttach>(554);
            // Attachments are off while applying and whenever the chosen model lacks vision
            // support.
            builder.AddComponentParameter(555, "Disabled", _editing || !_editModelSupportsVision);
            // The prompt textarea is passed as the attach component's ChildContent, so the
            // component wraps the text area.
            builder.AddAttribute(556, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(557, "textarea");
                inner.AddAttribute(558, "class", "vibe-input vibe-editprompt");
                inner.AddAttribute(559, "rows", "14");
                inner.AddAttribute(560, "spellcheck", "true");
                inner.AddAttribute(561, "placeholder", EditPlaceholder);
                inner.AddAttribute(562, "disabled", _editing);
                inner.AddAttribute(563, "value", BindConverter.FormatValue(_editPrompt));
                // Bound on "onchange", so _editPrompt and the Apply button's enabled state update
                // when the textarea loses focus, not per keystroke.
                inner.AddAttribute(564, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _editPrompt = value ?? string.Empty, _editPrompt));
                inner.SetUpdatesAttributeName("value");
                inner.CloseElement();
            }));
            // Captures the rendered attach component, so ApplyEditAsync can read its Images and
            // clear it.
            builder.AddComponentReferenceCapture(565, component => _editAttach = (VibeImageAttach)component);
            builder.CloseComponent();
            if (!_editModelSupportsVision)
                builder.AddMarkupContent(566, "<p class=\"vibe-muted vibe-builder__visionnote\">The selected model can't see images — switch models above to attach screenshots or mockups.</p>");
            builder.AddMarkupContent(567, "<p class=\"vibe-muted vibe-editprompt__hint\">Go as big as you like — paste a whole spec if you have one. Screenshots, mockups, and sketches help show exactly what's wrong or what you want.</p>");
            if (_editError is not null)
            {
                builder.OpenElement(568, "div");
                builder.AddAttribute(569, "class", "vibe-alert vibe-alert--error");
                builder.AddContent(570, _editError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(571, " ");

            builder.OpenElement(572, "div");
            builder.AddAttribute(573, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(574, "<span class=\"vibe-spacer\"></span> ");
            builder.OpenElement(575, "button");
            builder.AddAttribute(576, "class", "vibe-btn");
            builder.AddAttribute(577, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditApp));
            builder.AddContent(578, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(579, " ");
            builder.OpenElement(580, "button");
            builder.AddAttribute(581, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(582, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyEditAsync));
            // Apply stays disabled while an edit runs or while the committed prompt is blank.
            builder.AddAttribute(583, "disabled", _editing || string.IsNullOrWhiteSpace(_editPrompt));
            builder.AddContent(584, _editing ? "Applying…" : "Apply change");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Names the app and, for record apps, how many loaded records go with it (via
        /// DeleteDataText) before the user confirms.
        /// </summary>
        private void RenderDeleteAppDialog(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            builder.OpenElement(585, "div");
            builder.AddAttribute(586, "class", "vibe-overlay");
            builder.AddAttribute(587, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteApp = false));
            builder.OpenElement(588, "div");
            builder.AddAttribute(589, "class", "vibe-dialog vibe-dialog--sm");
            builder.AddEventStopPropagationAttribute(590, "onclick", true);
            builder.AddMarkupContent(591, "<div class=\"vibe-dialog__head\"><h2>Delete this app?</h2></div> ");
            builder.OpenElement(592, "div");
            builder.AddAttribute(593, "class", "vibe-dialog__body");
            builder.OpenElement(594, "p");
            builder.AddMarkupContent(595, "“");
            builder.AddContent(596, app.Name);
            builder.AddMarkupContent(597, "”");
            // For record-workflow apps this adds " and all of its N records"; for other apps it
            // adds nothing.
            builder.AddContent(598, DeleteDataText);
            builder.AddContent(599, " will be permanently removed.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(600, " ");
            builder.OpenElement(601, "div");
            builder.AddAttribute(602, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(603, "<span class=\"vibe-spacer\"></span> ");
            builder.OpenElement(604, "button");
            builder.AddAttribute(605, "class", "vibe-btn");
            builder.AddAttribute(606, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteApp = false));
            builder.AddContent(607, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(608, " ");
            builder.OpenElement(609, "button");
            builder.AddAttribute(610, "class", "vibe-btn vibe-btn--danger");
            builder.AddAttribute(611, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAppAsync));
            builder.AddContent(612, "Delete");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Pending human requests come first, then one card per agent, then the log of the last run
        /// when there is one.
        /// </summary>
        private void RenderAgentsDialog(RenderTreeBuilder builder, VibeAppDefinition app)
        {
            builder.OpenElement(613, "div");
            builder.AddAttribute(614, "class", "vibe-overlay");
            builder.AddAttribute(615, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAgents = false));
            builder.OpenElement(616, "div");
            builder.AddAttribute(617, "class", "vibe-dialog");
            builder.AddEventStopPropagationAttribute(618, "onclick", true);
            builder.OpenElement(619, "div");
            builder.AddAttribute(620, "class", "vibe-dialog__head");
            builder.AddMarkupContent(621, "<h2>Agents</h2> ");
            builder.OpenElement(622, "button");
            builder.AddAttribute(623, "class", "vibe-iconbtn");
            builder.AddAttribute(624, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAgents = false));
            builder.AddMarkupContent(625, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(626, " ");

            builder.OpenElement(627, "div");
            builder.AddAttribute(628, "class", "vibe-dialog__body");
            builder.AddMarkupContent(629, "<p class=\"vibe-muted\">Agents do the work for this app — fetching data and keeping records up to date.</p>");
            // Questions from agents are listed before the agent cards, so answers are visible
            // before a rerun.
            if (PendingHumanRequests.Count > 0)
                RenderHumanRequests(builder);
            foreach (var agent in app.Agents)
                RenderAgentCard(builder, agent);
            // _agentLog is replaced at the end of each run, so it holds only the last agent's log
            // from the most recent run.
            if (_agentLog.Count > 0)
            {
                builder.OpenElement(725, "div");
                builder.AddAttribute(726, "class", "vibe-agentlog");
                builder.AddMarkupContent(727, "<div class=\"vibe-agentlog__head\">Last run</div>");
                foreach (var line in _agentLog)
                {
                    builder.OpenElement(728, "div");
                    builder.AddAttribute(729, "class", "vibe-agentlog__line");
                    builder.AddContent(730, line);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(731, " ");

            builder.OpenElement(732, "div");
            builder.AddAttribute(733, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(734, "<span class=\"vibe-spacer\"></span> ");
            builder.OpenElement(735, "button");
            builder.AddAttribute(736, "class", "vibe-btn");
            builder.AddAttribute(737, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAgents = false));
            builder.AddContent(738, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// One card per pending request, oldest first. Each card has the question, any choice
        /// buttons, requested fields, a free-text box, and Dismiss/Submit buttons.
        /// </summary>
        private void RenderHumanRequests(RenderTreeBuilder builder)
        {
            builder.OpenElement(630, "div");
            builder.AddAttribute(631, "class", "vibe-agentrequests");
            builder.AddMarkupContent(632, "<h3>Needs your answer</h3>");
            foreach (var request in PendingHumanRequests)
            {
                builder.OpenElement(633, "div");
                builder.AddAttribute(634, "class", "vibe-agentcard");
                builder.OpenElement(635, "div");
                builder.AddAttribute(636, "class", "vibe-agentcard__top");
                builder.OpenElement(637, "div");
                builder.OpenElement(638, "strong");
                builder.AddContent(639, request.Title);
                builder.CloseElement();
                builder.AddMarkupContent(640, " ");
                builder.OpenElement(641, "span");
                builder.AddAttribute(642, "class", "vibe-pill vibe-agentcard__type");
                builder.AddContent(643, request.Kind);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(644, " ");
                builder.OpenElement(645, "span");
                builder.AddAttribute(646, "class", "vibe-muted");
                builder.AddContent(647, request.AgentName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(648, " ");
                builder.OpenElement(649, "div");
                builder.AddAttribute(650, "class", "vibe-agentcard__desc");
                builder.AddContent(651, request.Question);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(request.Details))
                {
                    builder.OpenElement(652, "div");
                    builder.AddAttribute(653, "class", "vibe-muted");
                    builder.AddContent(654, request.Details);
                    builder.CloseElement();
                }
                if (request.Choices.Count > 0)
                {
                    builder.OpenElement(655, "div");
                    builder.AddAttribute(656, "class", "vibe-choicebar");
                    foreach (var choice in request.Choices)
                    {
                        builder.OpenElement(657, "button");
                        builder.AddAttribute(658, "class", "vibe-btn vibe-btn--sm");
                        // A choice button submits at once, with the choice text as the response,
                        // ignoring anything typed in the textarea.
                        builder.AddAttribute(659, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveHumanRequestAsync(request, choice)));
                        builder.AddContent(660, choice);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                foreach (var field in request.RequestedFields)
                {
                    builder.OpenElement(661, "label");
                    builder.AddAttribute(662, "class", "vibe-field");
                    builder.OpenElement(663, "span");
                    builder.AddContent(664, field.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(665, " ");
                    builder.OpenElement(666, "input");
                    builder.AddAttribute(667, "class", "vibe-input");
                    // Fields whose ValueType is "secret" render as password inputs; any other type
                    // is plain text.
                    builder.AddAttribute(668, "type", field.ValueType == "secret" ? "password" : "text");
                    builder.AddAttribute(669, "value", HumanFieldValue(request.Id, field.Key));
                    // Bound on "oninput", so each keystroke is stored in _humanFieldResponses and
                    // the draft survives re-renders.
                    builder.AddAttribute(670, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetHumanFieldValue(request.Id, field.Key, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(671, "textarea");
                builder.AddAttribute(672, "class", "vibe-input");
                builder.AddAttribute(673, "rows", "3");
                builder.AddAttribute(674, "spellcheck", "true");
                builder.AddAttribute(675, "placeholder", "Answer or add context");
                builder.AddAttribute(676, "value", HumanResponseValue(request.Id));
                // Free-text draft per request, stored per keystroke in _humanResponses.
                builder.AddAttribute(677, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetHumanResponseValue(request.Id, e)));
                builder.CloseElement();
                builder.AddMarkupContent(678, " ");
                builder.OpenElement(679, "div");
                builder.AddAttribute(680, "class", "vibe-dialog__foot vibe-dialog__foot--inline");
                builder.AddMarkupContent(681, "<span class=\"vibe-spacer\"></span> ");
                builder.OpenElement(682, "button");
                builder.AddAttribute(683, "class", "vibe-btn vibe-btn--sm");
                // Marks the request Cancelled and saves the app; see CancelHumanRequestAsync.
                builder.AddAttribute(684, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelHumanRequestAsync(request)));
                builder.AddContent(685, "Dismiss");
                builder.CloseElement();
                builder.AddMarkupContent(686, " ");
                builder.OpenElement(687, "button");
                builder.AddAttribute(688, "class", "vibe-btn vibe-btn--primary vibe-btn--sm");
                // A null choice tells ResolveHumanRequestAsync to use the typed text as the
                // response.
                builder.AddAttribute(689, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveHumanRequestAsync(request, null)));
                builder.AddContent(690, "Submit answer");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the agent's name, its loop label, a Run button, an optional description, and the
        /// last-run status line.
        /// </summary>
        private void RenderAgentCard(RenderTreeBuilder builder, VibeAgent agent)
        {
            builder.OpenElement(691, "div");
            builder.AddAttribute(692, "class", "vibe-agentcard");
            builder.OpenElement(693, "div");
            builder.AddAttribute(694, "class", "vibe-agentcard__top");
            builder.OpenElement(695, "div");
            builder.OpenElement(696, "strong");
            builder.AddContent(697, agent.Name);
            builder.CloseElement();
            builder.AddMarkupContent(698, " ");
            builder.OpenElement(699, "span");
            builder.AddAttribute(700, "class", "vibe-pill vibe-agentcard__type");
            builder.AddContent(701, LoopLabel(agent));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(702, " ");
            builder.OpenElement(703, "button");
            builder.AddAttribute(704, "class", "vibe-btn vibe-btn--primary vibe-btn--sm");
            builder.AddAttribute(705, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAgentAsync(agent)));
            // One shared busy flag disables every agent's button while any run is in progress.
            builder.AddAttribute(706, "disabled", _agentBusy);
            builder.AddContent(707, _agentBusy ? "Running…" : "Run now");
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(agent.Description))
            {
                builder.OpenElement(708, "div");
                builder.AddAttribute(709, "class", "vibe-agentcard__desc");
                builder.AddContent(710, agent.Description);
                builder.CloseElement();
            }
            builder.OpenElement(711, "div");
            builder.AddAttribute(712, "class", "vibe-agentcard__status");
            // Binds the non-null LastRunUtc for the status line; an agent that never ran shows
            // "Hasn't run yet."
            if (agent.LastRunUtc is { } lastRun)
            {
                builder.OpenElement(713, "span");
                // Only the exact status "ok" gets the check mark and success style; any other
                // status shows ✗.
                builder.AddAttribute(714, "class", agent.LastRunStatus == "ok" ? "vibe-bool--yes" : "vibe-field__error");
                builder.AddContent(715, agent.LastRunStatus == "ok" ? "✓" : "✗");
                builder.CloseElement();
                builder.AddMarkupContent(716, " ");
                builder.OpenElement(717, "span");
                builder.AddContent(718, agent.LastRunSummary);
                builder.CloseElement();
                builder.AddMarkupContent(719, " ");
                builder.OpenElement(720, "span");
                builder.AddAttribute(721, "class", "vibe-muted");
                builder.AddMarkupContent(722, "· ");
                builder.AddContent(723, lastRun.ToLocalTime().ToString("g"));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(724, "<span class=\"vibe-muted\">Hasn't run yet.</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // --- View filters -----------------------------------------------------------------------

        // Human-readable summary of a persisted view filter whose value may be an `@…` token.
        private string DescribeViewFilter(VibeViewFilter filter)
        {
            // Uses the field's label when the entity knows the field; otherwise the raw field name
            // from the filter.
            var label = _activeEntity.Field(filter.Field)?.Label ?? filter.Field;
            // The value goes through VibeRelativeDates.Describe, so stored tokens such as "@today"
            // are turned into text rather than shown raw.
            var when = VibeRelativeDates.Describe(filter.Value);
            // Equals and any operator not listed fall to the "=" form. For example, OnOrBefore on
            // "Due" with "@today" gives "Due on or before " followed by the described value.
            var phrase = filter.Op switch
            {
                VibeFilterOp.Before => label + " before " + when,
                VibeFilterOp.After => label + " after " + when,
                VibeFilterOp.OnOrBefore => label + " on or before " + when,
                VibeFilterOp.OnOrAfter => label + " on or after " + when,
                VibeFilterOp.NotEquals => label + " ≠ " + when,
                VibeFilterOp.Contains => label + " contains " + when,
                VibeFilterOp.IsTrue => label + " is yes",
                VibeFilterOp.IsFalse => label + " is no",
                VibeFilterOp.IsEmpty => label + " is empty",
                VibeFilterOp.IsNotEmpty => label + " is filled",
                _ => label + " = " + when,
            };
            return phrase;
        }

        // Removes one persisted filter from the active view and re-queries.
        private async Task RemoveViewFilterAsync(VibeViewFilter filter)
        {
            // Needs both a loaded app and an active view. The filter is removed from that view's
            // list in place before the app is saved.
            if (_app is null || ActiveView is not { } view)
                return;
            view.Filters.Remove(filter);
            // The app is stamped as updated before it is persisted.
            _app.UpdatedUtc = DateTime.UtcNow;
            // The saved app replaces _app, so _activeEntity is looked up again in it to keep later
            // edits on the same object graph.
            _app = await Vibes.SaveAppAsync(_app);
            _activeEntity = _app.Entity(_activeEntity.EntityId);
            // Re-queries so the table reflects the narrower filter set at once.
            await LoadRecordsAsync();
        }

        // Adds a preset date filter (overdue / today / this week / …) to the active view.
        private async Task AddDateFilterPresetAsync(string? preset)
        {
            // Does nothing without an app, an active view, a date field, or a non-blank preset.
            // Picking the empty placeholder option therefore changes nothing.
            if (_app is null || ActiveView is not { } view || FirstDateField is not { } dateField
                || string.IsNullOrWhiteSpace(preset))
                return;
            // Every preset targets the field chosen by FirstDateField.
            var name = dateField.Name;
            // Ranges use two inclusive bounds. "next7" adds OnOrAfter "@today" and OnOrBefore
            // "@today+7d"; "overdue" is a single strict Before "@today"; "past" is OnOrBefore
            // "@today", which includes today. An unknown preset gives an empty list.
            var added = preset switch
            {
                "overdue" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.Before, Value = "@today" },
                },
                "today" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.Equals, Value = "@today" },
                },
                "week" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrAfter, Value = "@startofweek" },
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrBefore, Value = "@endofweek" },
                },
                "next7" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrAfter, Value = "@today" },
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrBefore, Value = "@today+7d" },
                },
                "next30" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrAfter, Value = "@today" },
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrBefore, Value = "@today+30d" },
                },
                "next90" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrAfter, Value = "@today" },
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrBefore, Value = "@today+90d" },
                },
                "past" => new List<VibeViewFilter>
                {
                    new VibeViewFilter { Field = name, Op = VibeFilterOp.OnOrBefore, Value = "@today" },
                },
                _ => new List<VibeViewFilter>(),
            };
            // An unknown preset adds nothing, so the app is not saved.
            if (added.Count == 0)
                return;
            // Skips filters matching an existing one on Field, Op and Value. Picking "next7" twice
            // adds nothing the second time. Picking "next30" after "next7" reuses the OnOrAfter
            // "@today" bound and adds only OnOrBefore "@today+30d".
            foreach (var f in added)
                if (!view.Filters.Any(x => x.Field == f.Field && x.Op == f.Op && x.Value == f.Value))
                    view.Filters.Add(f);
            // Saved and re-queried the same way as RemoveViewFilterAsync.
            _app.UpdatedUtc = DateTime.UtcNow;
            _app = await Vibes.SaveAppAsync(_app);
            _activeEntity = _app.Entity(_activeEntity.EntityId);
            await LoadRecordsAsync();
        }

        /// <summary>
        /// Pending requests only, oldest first, built again on each access. It returns an empty
        /// list when no app is loaded.
        /// </summary>
        private IReadOnlyList<VibeHumanRequest> PendingHumanRequests =>
            _app?.HumanRequests
                .Where(r => r.Status == VibeHumanRequestStatus.Pending)
                .OrderBy(r => r.CreatedUtc)
                .ToList()
            ?? new List<VibeHumanRequest>();

        // Page modifier class: games and the built-in hosts get their own styling, record apps none.
        private string PageClass => _app?.IsArcadeGame == true ? "vibe-page--game"
                                  : _app?.IsAppLauncher == true || _app?.IsCalendarWeather == true
                                    || _app?.IsSystemTroubleshooter == true ? "vibe-page--host"
                                  : string.Empty;

        // What gets removed along with the app — called out in the delete confirmation so nobody
        // is surprised. Only record-workflow apps have data beyond the definition itself.
        private string DeleteDataText =>
            _app?.IsRecordWorkflow == true
                ? $" and all of its {_records.Count} record{(_records.Count == 1 ? "" : "s")}"
                : string.Empty;

        // The designer is per-entity on multi-entity apps — carry the active tab over so
        // "Customize" opens the same entity list you're looking at.
        private string DesignerUrl =>
            _app is null ? "#"
            : string.IsNullOrWhiteSpace(_activeEntity.EntityId)
                ? $"/app/{_app.Slug}/design"
                : $"/app/{_app.Slug}/design?entity={Uri.EscapeDataString(_activeEntity.EntityId!)}";

        /// <summary>
        /// Sample prompt chosen by app kind, used both as the textarea placeholder and as the model
        /// picker's SeedPrompt.
        /// </summary>
        private string EditPlaceholder
        {
            get
            {
                // Property patterns are tried in order, so the first matching kind wins, mirroring
                // RenderAppContent; record apps get the last arm.
                return _app switch
                {
                    { IsArcadeGame: true } => "make the enemies more aggressive and make them move around the whole maze",
                    { IsAppLauncher: true } => "show desktop shortcuts first and rename it Quick Launch",
                    { IsCalendarWeather: true } => "the weather graphics are lousy. can you use more colorful ones like the ones apple uses",
                    { IsSystemTroubleshooter: true } => "also check network adapters and recent high-memory processes",
                    _ => "add a priority field with Low, Medium, High",
                };
            }
        }

        /// <summary>
        /// Help paragraph shown at the top of the edit dialog, picked by app kind in the same order
        /// as EditPlaceholder.
        /// </summary>
        private string EditHelpText
        {
            get
            {
                return _app switch
                {
                    { IsArcadeGame: true } => "Describe how the playable game should change. Vibes will report whether the edit applied and keep the game runnable.",
                    { IsAppLauncher: true } => "Describe changes to sorting, filtering, launch behavior, naming, or what the installed-app list should emphasize.",
                    { IsCalendarWeather: true } => "Describe changes to the forecast lookahead, open-day location, hourly display, weather graphics, or generated function settings. Vibes will say what it changed.",
                    { IsSystemTroubleshooter: true } => "Describe changes to what diagnostics the troubleshooting chat should collect, how screenshots are handled, or which checks it should emphasize.",
                    _ => "Describe the app change. For example: add fields, rename fields, adjust dropdown options, or add a status.",
                };
            }
        }

        /// <summary>
        /// Called on every parameter set, including the first. It re-reads the query string, then
        /// reloads only when the slug or the entity filter differs from what was last loaded.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Runs before the comparison below, so _requestedEntityId holds the current URL's
            // value when it is compared.
            ParseSavedBanner();

            // Reloads when either the app or the `?entity=` filter changes (an entity filter can
            // come with the same slug, e.g. "+ New queue" from the designer).
            if (_loadedSlug == Slug
                && string.Equals(_loadedEntityQuery, _requestedEntityId, StringComparison.OrdinalIgnoreCase))
                return;

            // The markers are recorded before loading, so a failed load is not retried until the
            // slug or entity query changes.
            _loadedSlug = Slug;
            _loadedEntityQuery = _requestedEntityId;
            await LoadAppAsync();
        }

        /// <summary>
        /// Clears both values and then re-reads them from the current URL's query. For
        /// "?saved=Record%20added&amp;entity=tasks" the banner becomes "Record added" and the
        /// entity id "tasks". Keys are matched case-sensitively, pairs without "=" are ignored, and
        /// a repeated key keeps its last value.
        /// </summary>
        private void ParseSavedBanner()
        {
            _savedBanner = null;
            _requestedEntityId = null;
            // Nav.Uri is absolute already; ToAbsoluteUri gives a Uri object whose Query starts
            // with "?", which TrimStart removes.
            string query = Nav.ToAbsoluteUri(Nav.Uri).Query.TrimStart('?');
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts keeps any "=" inside the value, e.g.
                // "saved=a=b" gives "a=b".
                string[] kv = pair.Split('=', 2);
                if (kv[0] == "saved" && kv.Length == 2)
                    _savedBanner = Uri.UnescapeDataString(kv[1]);
                if (kv[0] == "entity" && kv.Length == 2)
                    _requestedEntityId = Uri.UnescapeDataString(kv[1]);
            }
        }

        /// <summary>
        /// Sets _loading, fetches the app, picks the entity and its first view, and loads records
        /// for record apps. It then starts the background triggers. Any exception is logged;
        /// _loading is cleared and a render requested in every case.
        /// </summary>
        private async Task LoadAppAsync()
        {
            _loading = true;
            try
            {
                _app = await Vibes.GetAppBySlugAsync(Slug);
                // A null app falls back to an empty schema, so the render code always has an
                // entity object to read.
                _activeEntity = _app?.Entity(_requestedEntityId) ?? new VibeAppSchema();
                // Entering an app or entity resets to its first view, or to "all" when it has no
                // views.
                _activeViewId = _activeEntity.Views.FirstOrDefault()?.Id ?? "all";
                // Host apps get their record state cleared instead of queried.
                if (_app is not null && !_app.IsRecordWorkflow)
                {
                    // Launcher / helper hosts don't query the record database.
                    _records = new List<VibeRecord>();
                    _refTitles = new Dictionary<string, string>();
                    _report = null;
                }
                else
                {
                    // Record apps query immediately, so the first non-loading render already has
                    // rows.
                    await LoadRecordsAsync();
                }

                // Fire page-open triggers and the daily automation sweep without blocking the page.
                if (_app is not null)
                {
                    // Neither call is awaited, so the finally block runs and the page renders
                    // while they continue. Each later requests its own render through InvokeAsync
                    // when it finishes.
                    MaybeRunTriggersAsync();
                    RunAutomationSweepSafeAsync();
                }
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView load failed: " + ex.Message); }
            finally { _loading = false; StateHasChanged(); }
        }

        // Triggers a full query + reference-title resolution pass. Called on initial app
        // load, view changes, and search edits.
        private async Task LoadRecordsAsync()
        {
            // Calls made before the app loads do nothing.
            if (_app is null)
                return;
            // Host apps never hit the record store; their state is emptied and a render requested.
            if (!_app.IsRecordWorkflow)
            {
                _records = new List<VibeRecord>();
                _refTitles = new Dictionary<string, string>();
                _report = null;
                StateHasChanged();
                return;
            }
            try
            {
                // The same query builder serves the export, so exported rows match what the table
                // shows.
                var query = BuildRecordsQuery();
                // Copied into a local before Task.Run, so the background query uses the entity
                // that was active when the load began.
                string? entityId = _activeEntity.EntityId;
                // Runs on the thread pool so the store query does not hold up the UI thread.
                var records = await Task.Run(() => Vibes.QueryRecordsAsync(_app, query, CancellationToken.None, entityId));
                _records = records.ToList();

                // Titles are resolved from the freshly loaded _records; the report is computed
                // separately from the view.
                await LoadReferenceTitlesAsync();
                await LoadReportAsync();
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView records failed: " + ex.Message); }
            // A render is requested even after a logged failure, so the UI shows whatever state
            // was reached.
            StateHasChanged();
        }

        // The query the current search box + active view produce — filters, date filters, sort,
        // group. Shared by the table render and CSV export so they always agree.
        private VibeQuery BuildRecordsQuery()
        {
            // A blank search box sends a null Search, meaning no text filtering.
            var query = new VibeQuery
            {
                Search = string.IsNullOrWhiteSpace(_search) ? null : _search,
            };
            // The view adds its own saved filters, including the date presets, to the query.
            ActiveView?.ApplyFilters(query);
            // The view's single sort field, when set, is applied first.
            string? viewSortField = ActiveView?.SortField;
            if (viewSortField is not null)
            {
                query.SortField = viewSortField;
                query.SortDescending = ActiveView!.SortDescending;
            }
            // When a view has both forms, SortField is set first and each non-blank key is then
            // passed to OrderBy; how the two combine is up to VibeQuery.
            if (ActiveView is { } activeViewForSort && activeViewForSort.Sorts is { Count: > 0 } activeSorts)
            {
                // Full sort chain (views saved before multi-key sort keep using SortField above).
                foreach (VibeSortKey key in activeSorts)
                {
                    if (string.IsNullOrWhiteSpace(key.Field))
                        continue;
                    query.OrderBy(key.Field, key.Descending);
                }
            }
            return query;
        }

        // Resolves reference-field UUIDs (e.g. customer_id) to
        // human-readable titles using the bulk API instead of a sync
        // call per row.
        private async Task LoadReferenceTitlesAsync()
        {
            if (_app is null)
                return;
            // The map is built fresh and assigned at the end, so titles from a previous entity or
            // query do not carry over.
            var map = new Dictionary<string, string>();
            try
            {
                // Only Reference-type fields of the active entity are resolved.
                var refFields = _activeEntity.Fields.Where(f => f.Type == VibeFieldType.Reference).ToList();
                foreach (var refField in refFields)
                {
                    // A set per field, so 50 rows pointing at 3 customers give one lookup with 3
                    // ids.
                    var ids = new HashSet<string>();
                    foreach (var record in _records)
                    {
                        // A single-link value is a plain string, which is not an
                        // IEnumerable<string>, so it goes through ParseMultiSelect. A stored
                        // string list is used as-is, and null becomes an empty string.
                        var raw = record[refField.Name];

                        // Multi-link fields store a list of ids rather than a single UUID —
                        // collect every id so they are all resolved in one batch.
                        foreach (var id in raw as IEnumerable<string> ?? VibeValueCoercion.ParseMultiSelect(raw?.ToString() ?? ""))
                        {
                            if (!string.IsNullOrWhiteSpace(id))
                                ids.Add(id);
                        }
                    }
                    // A field with no linked ids in the current rows is skipped without a service
                    // call.
                    if (ids.Count == 0)
                        continue;

                    // One bulk call per reference field, against that field's target entity. All
                    // results merge into one map, so a later field overwrites an identical id key.
                    var titles = await Vibes.ResolveReferenceTitlesAsync(_app, refField.ReferenceEntityId, ids);
                    foreach (var kvp in titles)
                        map[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView ref titles failed: " + ex.Message); }
            // Assigned even when the loop threw part-way, keeping the titles resolved before the
            // failure.
            _refTitles = map;
        }

        // Aggregation only applies to Report-kind views; other views get null.
        private async Task LoadReportAsync()
        {
            // Cleared first, so switching away from a Report view drops the old aggregation.
            _report = null;
            if (_app is null || ActiveView is not { Kind: VibeViewKind.Report } view)
                return;
            try
            {
                // The report is computed from the view definition for the active entity, on the
                // thread pool; it does not use _records.
                _report = await Task.Run(() => Vibes.ComputeReportAsync(_app, _activeEntity.EntityId, view));
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView report failed: " + ex.Message); }
        }

        /// <summary>
        /// Clicking the current tab does nothing. Otherwise the entity's first view becomes active
        /// and the search is cleared before re-querying.
        /// </summary>
        private async Task ChangeEntityAsync(VibeAppSchema entity)
        {
            if (entity.EntityId == _activeEntity.EntityId)
                return;
            _activeEntity = entity;
            _activeViewId = _activeEntity.Views.FirstOrDefault()?.Id ?? "all";
            _search = string.Empty;
            await LoadRecordsAsync();
        }

        /// <summary>
        /// Re-queries for the new view; the search text is kept.
        /// </summary>
        private async Task ChangeView(string viewId)
        {
            _activeViewId = viewId;
            await LoadRecordsAsync();
        }

        /// <summary>
        /// Null when the field was never seeded; the input component then gets no value.
        /// </summary>
        private string? GetForm(string name) => _form.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// Called by each field input's ValueChanged; nothing is validated until Save.
        /// </summary>
        private void SetForm(string name, string value) => _form[name] = value;
        private string? GetFieldError(string name) => _fieldErrors.TryGetValue(name, out var s) ? s : null;

        /// <summary>
        /// Resets every record-dialog state and seeds each field with its DefaultValue before
        /// showing the dialog.
        /// </summary>
        private void OpenNew()
        {
            if (_app is null)
                return;
            _editingId = null;
            _form.Clear();
            _fieldErrors = new Dictionary<string, string>();
            _formError = null;
            _history = new List<VibeRecordHistoryEntry>();
            _showHistory = false;
            foreach (var field in _activeEntity.Fields)
                _form[field.Name] = field.DefaultValue;
            _showRecordDialog = true;
        }

        /// <summary>
        /// Seeds the form with each field's stored value converted to input text by ToInputString,
        /// then shows the dialog and starts loading history.
        /// </summary>
        private void OpenEdit(VibeRecord record)
        {
            if (_app is null)
                return;
            _editingId = record.Id;
            _form.Clear();
            _fieldErrors = new Dictionary<string, string>();
            _formError = null;
            _history = new List<VibeRecordHistoryEntry>();
            _showHistory = false;
            foreach (var field in _activeEntity.Fields)
                _form[field.Name] = VibeValueCoercion.ToInputString(field, record[field.Name]);
            _showRecordDialog = true;
            // Fetched after the synchronous form seeding above so the dialog shows immediately.
            _ = LoadHistoryAsync(record.Id);
        }

        /// <summary>
        /// Reloads history each time the panel is expanded, so changes saved since opening are
        /// included.
        /// </summary>
        private async Task ToggleHistory()
        {
            _showHistory = !_showHistory;
            if (_showHistory && _editingId is not null)
                await LoadHistoryAsync(_editingId);
        }

        /// <summary>
        /// Because OpenEdit starts this without awaiting, the user may switch records first. The
        /// _editingId check drops history that belongs to a different record, and InvokeAsync
        /// brings the render request back onto the renderer's context.
        /// </summary>
        private async Task LoadHistoryAsync(string recordId)
        {
            if (_app is null)
                return;
            try
            {
                var entityId = _activeEntity.EntityId;
                // History is read for the record within the active entity.
                var all = await Vibes.GetHistoryAsync(_app, recordId, entityId: entityId);
                if (_editingId == recordId)
                    _history = all.Reverse().ToList();
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView history failed: " + ex.Message); }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Only hides the dialog; the form, errors and history stay until the next OpenNew or
        /// OpenEdit.
        /// </summary>
        private void CloseRecordDialog() => _showRecordDialog = false;

        /// <summary>
        /// Builds a record from the form, creates or updates it, and on success closes the dialog
        /// and refreshes rows and notifications. Validation failures stay in the dialog as field or
        /// form errors; the _saving flag is cleared in every path.
        /// </summary>
        private async Task SaveRecordAsync()
        {
            if (_app is null || _saving)
                return;
            _saving = true;
            _fieldErrors = new Dictionary<string, string>();
            _formError = null;
            try
            {
                // New records get a fresh GUID in "n" format: 32 hex digits, no hyphens.
                var record = new VibeRecord
                {
                    Id = _editingId ?? Guid.NewGuid().ToString("n"),
                    EntityId = _activeEntity.EntityId,
                    Values = _activeEntity.Fields.ToDictionary(f => f.Name, f => (object?)GetForm(f.Name)),
                };

                // _editingId chooses create or update; the create call's third result is not used.
                if (_editingId is null)
                {
                    var (ok, validation, _) = await Vibes.CreateRecordAsync(_app, record);
                    if (!ok)
                    {
                        // Returning here leaves the dialog open with the errors shown; the finally
                        // block still clears _saving.
                        ApplyValidation(validation);
                        return;
                    }
                }
                else
                {
                    var (ok, validation) = await Vibes.UpdateRecordAsync(_app, record);
                    if (!ok)
                    {
                        ApplyValidation(validation);
                        return;
                    }
                }

                // The dialog closes before reloading, and notifications are refreshed so the bell
                // count reflects the list after the save.
                _showRecordDialog = false;
                await LoadRecordsAsync();
                await RefreshNotificationsAsync();
            }
            catch (Exception ex)
            {
                // The user sees a generic message; the full exception goes to the log file.
                _formError = "Couldn't save. Please check the fields and try again.";
                MauiProgram.LogToFile($"SaveRecord failed: {ex}");
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Errors without a field become the form-level message, and a later one replaces an
        /// earlier one. Field errors are keyed by field name into the dictionary SaveRecordAsync
        /// just reset.
        /// </summary>
        private void ApplyValidation(VibeValidationResult validation)
        {
            foreach (var error in validation.Errors)
            {
                if (error.Field is null)
                    _formError = error.Message;
                else
                    _fieldErrors[error.Field] = error.Message;
            }
        }

        // Referential-integrity gate first (e.g. deleting a department that people still belong to):
        // if other records link to it, show that list and make the user confirm the cascade/null first.
        private async Task DeleteRecordAsync()
        {
            // Needs a record being edited. The service lists what deleting it would do to linked
            // records.
            if (_app is null || _editingId is null)
                return;
            try
            {
                var impact = await Vibes.GetDeleteImpactAsync(_app, _editingId, entityId: _activeEntity.EntityId);
                // With no linked records the delete runs at once, without a second confirmation.
                if (impact.Items.Count == 0)
                    await ExecuteDeleteAsync();
                else
                {
                    // The impact dialog opens over the record dialog; any earlier delete error is
                    // cleared first.
                    _deleteImpact = impact;
                    _deleteError = null;
                    _confirmDeleteRecord = true;
                }
            }
            catch (Exception ex) { MauiProgram.LogToFile("DeleteRecord impact failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs the delete from the impact dialog, with _deleting guarding against a double click.
        /// </summary>
        private async Task ConfirmDeleteRecordAsync()
        {
            if (_deleting) return;
            _deleting = true;
            try { await ExecuteDeleteAsync(); }
            finally { _deleting = false; }
        }

        /// <summary>
        /// On refusal it keeps or opens the confirmation with the blocker the service returned. On
        /// success it clears all delete state, closes the record dialog and re-queries.
        /// </summary>
        private async Task ExecuteDeleteAsync()
        {
            if (_app is null || _editingId is null)
                return;
            try
            {
                var result = await Vibes.DeleteRecordAsync(_app, _editingId, entityId: _activeEntity.EntityId);
                // The service can refuse even after confirmation.
                if (!result.Ok)
                {
                    // A rule now blocks it (e.g. the link is set to Prevent deletion) — stay in the
                    // confirmation with that blocker instead of closing.
                    _deleteImpact = result.Impact;
                    _deleteError = result.Error;
                    // Without an impact the impact dialog cannot render, so the message goes to
                    // the record form instead.
                    if (_deleteImpact is null)
                        _formError = _deleteError ?? "Couldn't delete — please try again.";
                    _confirmDeleteRecord = true;
                }
                else
                {
                    // Success clears the delete state and the record dialog together, so neither
                    // dialog stays open over stale data.
                    _confirmDeleteRecord = false;
                    _deleteImpact = null;
                    _deleteError = null;
                    _showRecordDialog = false;
                    await LoadRecordsAsync();
                }
            }
            catch (Exception ex) { _deleteError = "Couldn't delete — please try again."; if (_deleteImpact is null) _formError = _deleteError; MauiProgram.LogToFile("DeleteRecord failed: " + ex.Message); }
        }

        /// <summary>
        /// Closes only the impact dialog; the record dialog beneath stays open.
        /// </summary>
        private void CancelDeleteRecord()
        {
            _confirmDeleteRecord = false;
            _deleteImpact = null;
            _deleteError = null;
        }

        // --- CSV import -------------------------------------------------------------------------

        private void OpenCsvImport()
        {
            // Each opening starts clean: no text, file, error, preview, mapping or result from a
            // previous import.
            _showCsvImport = true;
            _csvText = null;
            _csvFileName = null;
            _csvError = null;
            _csvPreview = null;
            _csvMap = new Dictionary<int, string>();
            _csvResult = null;
        }

        /// <summary>
        /// Closing is ignored during an import, for the overlay, the ✕ and Cancel alike.
        /// </summary>
        private void CloseCsvImport()
        {
            if (_csvImporting)
                return;
            _showCsvImport = false;
        }

        /// <summary>
        /// Checks the reported size against MaxCsvBytes before reading, then reads the whole file
        /// as text and builds a preview. A read failure shows a generic error and is logged.
        /// </summary>
        private async Task OnCsvFileSelected(InputFileChangeEventArgs e)
        {
            var file = e.File;
            if (file is null)
                return;
            _csvError = null;
            if (file.Size > MaxCsvBytes)
            {
                // MaxCsvBytes is 20 × 1024 × 1024 bytes; dividing by 1024 twice gives "max 20 MB".
                _csvError = $"That file is too large (max {MaxCsvBytes / 1024 / 1024} MB).";
                return;
            }
            try
            {
                // The same limit is passed to OpenReadStream, which caps how much can be read from
                // the stream.
                using var stream = file.OpenReadStream(MaxCsvBytes);
                // StreamReader over a stream defaults to UTF-8 and detects a byte-order mark, so
                // UTF-16 files with a BOM also read correctly.
                using var reader = new StreamReader(stream);
                _csvText = await reader.ReadToEndAsync();
                _csvFileName = file.Name;
                await BuildCsvPreviewAsync();
            }
            catch (Exception ex) { _csvError = "Couldn't read that file. Please try again."; MauiProgram.LogToFile("CSV file read failed: " + ex.Message); }
        }

        /// <summary>
        /// Uses the MAUI clipboard. Empty or whitespace text is rejected with a hint instead of
        /// being previewed.
        /// </summary>
        private async Task PasteCsvAsync()
        {
            _csvError = null;
            try
            {
                string? text = await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync();
                if (string.IsNullOrWhiteSpace(text))
                {
                    _csvError = "The clipboard is empty — copy your spreadsheet cells or CSV text first.";
                    return;
                }
                _csvText = text;
                _csvFileName = "(pasted text)";
                await BuildCsvPreviewAsync();
            }
            catch (Exception ex) { _csvError = "Couldn't read the clipboard."; MauiProgram.LogToFile("CSV clipboard paste failed: " + ex.Message); }
        }

        /// <summary>
        /// Previews the text against the active entity and starts the mapping from a copy of the
        /// suggested map, so later edits leave the preview's own dictionary untouched.
        /// </summary>
        private async Task BuildCsvPreviewAsync()
        {
            if (_app is null || _csvText is null)
                return;
            _csvPreview = await Vibes.PreviewCsvImportAsync(_app, _csvText, entityId: _activeEntity.EntityId);
            _csvMap = new Dictionary<int, string>(_csvPreview.SuggestedMap);
            // A failed parse shows its error; the mapping table stays hidden because the picker
            // checks Ok.
            if (!_csvPreview.Ok)
                _csvError = _csvPreview.Error;
        }

        // One field per CSV column and one column per field — assigning a field moves it off whatever
        // column it was on before (an empty value means "skip this column").
        private void SetCsvMap(int col, string? fieldName)
        {
            // An empty field name, the "(skip this column)" option, removes the column's mapping.
            if (string.IsNullOrEmpty(fieldName))
            {
                _csvMap.Remove(col);
                return;
            }
            // ToList materializes the keys first, so entries can be removed while iterating. With
            // {0:"name", 2:"email"}, SetCsvMap(3, "name") removes 0 and gives {2:"email",
            // 3:"name"}.
            foreach (var taken in _csvMap.Where(kv => kv.Value == fieldName && kv.Key != col).Select(kv => kv.Key).ToList())
                _csvMap.Remove(taken);
            _csvMap[col] = fieldName;
        }

        // A short sample of what this column holds, for the mapping table.
        private string CsvSample(int col)
        {
            // Without a preview or sample rows, the cell is left empty.
            if (_csvPreview?.SampleRows is not { } rows)
                return string.Empty;
            // Rows too short for this column are skipped, blank cells are ignored, and at most two
            // values are taken.
            var values = rows.Where(r => col < r.Length).Select(r => r[col]).Where(v => !string.IsNullOrWhiteSpace(v)).Take(2);
            var joined = string.Join(" · ", values);
            // Longer samples are cut to 60 characters plus "…", so "Alice · Bob" stays as it is.
            return joined.Length > 60 ? joined.Substring(0, 60) + "…" : joined;
        }

        private async Task RunCsvImportAsync()
        {
            // Needs an app and CSV text, and returns if an import is already running.
            if (_app is null || _csvText is null || _csvImporting)
                return;
            _csvImporting = true;
            _csvError = null;
            try
            {
                // Snapshots the app, text, a copy of the mapping and the entity id, so the
                // background import sees the values from when Import was clicked.
                var app = _app;
                var text = _csvText;
                var map = new Dictionary<int, string>(_csvMap);
                var entityId = _activeEntity.EntityId;
                _csvResult = await Task.Run(() => Vibes.ImportCsvAsync(app, text, map, entityId: entityId));
                // A non-Ok result still sets _csvResult, so the dialog moves to the result view,
                // where result.Summary is shown.
                if (!_csvResult.Ok)
                    _csvError = _csvResult.Error;
                // Imported records only — no automation sweep, just refresh.
                await LoadRecordsAsync();
                await RefreshNotificationsAsync();
            }
            catch (Exception ex)
            {
                _csvError = "Import failed. Please check the file and try again.";
                MauiProgram.LogToFile($"CSV import failed: {ex}");
            }
            finally
            {
                // Cleared in every path, which re-enables Cancel, Import and closing the dialog.
                _csvImporting = false;
            }
        }

        // --- CSV export -------------------------------------------------------------------------

        // Exports the rows the current view shows — search box, filters, sort and group included.
        // There's no native file-save dialog, so the CSV goes into Downloads (and the clipboard,
        // so paste-into-Excel works too) and the banner says where it landed.
        private async Task ExportCsvAsync()
        {
            // Returns if an export is already running; _csvExporting also disables the header
            // button.
            if (_app is null || _csvExporting)
                return;
            _csvExporting = true;
            try
            {
                var app = _app;
                // BuildRecordsQuery is called again here, so the export uses the current search,
                // filters and sort.
                var query = BuildRecordsQuery();
                var entityId = _activeEntity.EntityId;
                var csv = await Task.Run(() => Vibes.ExportCsvAsync(app, query, entityId: entityId));

                // Lower-cases the plural entity name, turns non-alphanumerics into dashes and
                // trims dashes at the ends. "Work Orders" becomes "work-orders"; a name with no
                // letters or digits gives "" and the file uses "records".
                var entitySlug = new string(_activeEntity.EntityNamePlural.ToLowerInvariant()
                                    .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
                // The file name is the app slug, the entity part, and a local timestamp in
                // yyyyMMdd-HHmmss form, so repeated exports get different names.
                var fileName = $"{_app.Slug}-{(entitySlug.Length == 0 ? "records" : entitySlug)}-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
                // Null means no candidate folder accepted the file.
                var path = SaveCsvToUserFolder(fileName, csv);

                // Clipboard too — an Excel-pastable copy even if the Downloads write failed.
                bool copied = false;
                // Attempted whether or not the file write succeeded; a failure is logged and just
                // leaves copied false.
                try { await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(csv); copied = true; }
                catch (Exception ex) { MauiProgram.LogToFile("CSV export clipboard failed: " + ex.Message); }

                // Three outcomes: file (noting the clipboard when that also worked), clipboard
                // only, or neither. The row count is _records.Count, the rows currently loaded.
                _savedBanner = path is not null
                    ? $"Exported {_records.Count} row{(_records.Count == 1 ? "" : "s")} to {path}{(copied ? " (also copied to the clipboard)" : "")}."
                    : copied
                        ? $"Exported {_records.Count} row{(_records.Count == 1 ? "" : "s")} to the clipboard — paste into Excel or a .csv file."
                        : "Couldn't save the CSV anywhere. Please try again.";
            }
            catch (Exception ex)
            {
                // Failures use the edit-notice banner in error style, and the saved banner is
                // cleared.
                _savedBanner = null;
                _editNoticeOk = false;
                _editNotice = "Couldn't export CSV. Please try again.";
                MauiProgram.LogToFile($"CSV export failed: {ex}");
            }
            finally
            {
                _csvExporting = false;
            }
        }

        /// <summary>
        /// Tries Downloads, Desktop, Documents, then the app data directory. The first folder that
        /// exists and accepts the write wins; each failure is logged and the next folder tried, and
        /// null means all failed.
        /// </summary>
        private static string? SaveCsvToUserFolder(string fileName, string csvText)
        {
            foreach (var folder in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
            })
            {
                try
                {
                    // Environment.GetFolderPath returns an empty string for an unavailable folder,
                    // which is skipped here.
                    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                        continue;
                    var path = Path.Combine(folder, fileName);
                    // Overwrites a file of the same name. Encoding.UTF8 writes a byte-order mark
                    // ahead of the text.
                    File.WriteAllText(path, csvText, System.Text.Encoding.UTF8);
                    return path;
                }
                catch (Exception ex) { MauiProgram.LogToFile($"CSV save to '{folder}' failed: {ex.Message}"); }
            }
            return null;
        }

        /// <summary>
        /// Clears the previous error but keeps any prompt text and attachments from an earlier
        /// attempt.
        /// </summary>
        private void OpenEditApp()
        {
            _editError = null;
            _showEditApp = true;
        }

        /// <summary>
        /// The dialog cannot be closed while an edit is being applied.
        /// </summary>
        private void CloseEditApp()
        {
            if (_editing) return;
            _showEditApp = false;
        }

        /// <summary>
        /// Called when the picker settles on a model. A model without vision clears any attached
        /// images so they cannot be sent.
        /// </summary>
        private void OnEditModelChoiceResolved(ChatModelChoice choice)
        {
            _editModelSupportsVision = choice.SupportsVision;
            if (!_editModelSupportsVision)
                _editAttach?.Clear();
        }

        /// <summary>
        /// Sends the trimmed prompt and any images to EditAppAsync on a background task. On success
        /// it shows a notice, clears the dialog, notifies other views and reloads this app. On
        /// failure the message stays in the dialog and the banner.
        /// </summary>
        private async Task ApplyEditAsync()
        {
            if (_app is null || _editing || string.IsNullOrWhiteSpace(_editPrompt))
                return;
            _editing = true;
            _editError = null;
            _editNotice = null;
            try
            {
                var prompt = _editPrompt.Trim();
                var appId = _app.Id;
                // Null when the attach component has not rendered; the service then gets no
                // images.
                var images = _editAttach?.Images;
                // The edit is addressed by app id, not slug.
                var result = await Task.Run(() => Vibes.EditAppAsync(appId, prompt, images));
                if (result.Success)
                {
                    _editNoticeOk = true;
                    _editNotice = string.IsNullOrWhiteSpace(result.Message) ? "Applied your change." : result.Message;
                    _showEditApp = false;
                    _editPrompt = string.Empty;
                    _editAttach?.Clear();
                    UiState.NotifyAppsChanged();
                    // LoadAppAsync reloads by slug and resets the entity and view, so fields or
                    // views added by the edit show up.
                    await LoadAppAsync();
                }
                else
                {
                    // The same failure text appears inside the dialog (_editError) and in the page
                    // banner (_editNotice).
                    _editNoticeOk = false;
                    _editError = string.IsNullOrWhiteSpace(result.Message)
                        ? "Sorry, I couldn't apply that change. Try being more specific about what should appear in the app."
                        : result.Message;
                    _editNotice = _editError;
                }
            }
            catch (Exception ex)
            {
                _editNoticeOk = false;
                _editError = "Couldn't apply that change. Try being more specific about what should appear in the app.";
                _editNotice = _editError;
                MauiProgram.LogToFile($"ApplyEdit failed: {ex}");
            }
            finally
            {
                _editing = false;
            }
        }

        /// <summary>
        /// Deletes by id, notifies other views and returns to the home page. On failure the error
        /// is only logged and the confirmation stays open.
        /// </summary>
        private async Task DeleteAppAsync()
        {
            if (_app is null)
                return;
            try
            {
                await Vibes.DeleteAppAsync(_app.Id);
                UiState.NotifyAppsChanged();
                Nav.NavigateTo("/", false);
            }
            catch (Exception ex) { MauiProgram.LogToFile("DeleteApp failed: " + ex.Message); }
        }

        /// <summary>
        /// Empty string when nothing has been typed for the request, so the textarea never receives
        /// null.
        /// </summary>
        private string HumanResponseValue(string requestId) =>
            _humanResponses.TryGetValue(requestId, out var value)
                ? value
                : string.Empty;

        private void SetHumanResponseValue(string requestId, ChangeEventArgs e) =>
            _humanResponses[requestId] = e.Value?.ToString() ?? string.Empty;

        private string HumanFieldValue(string requestId, string key) =>
            _humanFieldResponses.TryGetValue(requestId, out var fields)
                && fields.TryGetValue(key, out var value)
                ? value
                : string.Empty;

        /// <summary>
        /// The inner dictionary is created on first input, with case-insensitive keys, so
        /// required-field checks match keys regardless of case.
        /// </summary>
        private void SetHumanFieldValue(string requestId, string key, ChangeEventArgs e)
        {
            if (!_humanFieldResponses.TryGetValue(requestId, out var fields))
            {
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _humanFieldResponses[requestId] = fields;
            }
            fields[key] = e.Value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Works on the entry inside _app.HumanRequests matched by Id, and returns if it is no
        /// longer there.
        /// </summary>
        private async Task ResolveHumanRequestAsync(VibeHumanRequest request, string? choice)
        {
            if (_app is null)
                return;
            var stored = _app.HumanRequests.FirstOrDefault(r => r.Id == request.Id);
            if (stored is null)
                return;
            // A clicked choice takes priority over typed text; with a null choice the draft text
            // is used. Either way the value is trimmed.
            var response = (choice ?? HumanResponseValue(request.Id)).Trim();
            // Copied with case-insensitive keys; when nothing was typed it is an empty dictionary.
            var fieldResponses = _humanFieldResponses.TryGetValue(request.Id, out var values)
                ? new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Required fields that are missing or blank are named by label. For example, a blank
            // required "API key" gives "Please fill in: API key", and nothing is saved.
            var missing = stored.RequestedFields
                .Where(f => f.Required
                    && (!fieldResponses.TryGetValue(f.Key, out var value)
                        || string.IsNullOrWhiteSpace(value)))
                .Select(f => f.Label)
                .ToList();
            if (missing.Count > 0)
            {
                _agentNote = "Please fill in: " + string.Join(", ", missing);
                return;
            }
            // Needs typed text, a choice, or at least one field entry. A field typed into and then
            // erased still counts as an entry, because an empty string is stored for it.
            if (string.IsNullOrWhiteSpace(response) && fieldResponses.Count == 0)
            {
                _agentNote = "Please enter an answer first.";
                return;
            }
            // The stored request is marked Answered with its response, field values and time.
            // Drafts are dropped before the save.
            stored.Status = VibeHumanRequestStatus.Answered;
            stored.Response = response;
            stored.FieldResponses = fieldResponses;
            stored.ResolvedUtc = DateTime.UtcNow;
            _humanResponses.Remove(request.Id);
            _humanFieldResponses.Remove(request.Id);
            // The saved app replaces _app, and the active entity is looked up again in it.
            _app = await Vibes.SaveAppAsync(_app);
            _activeEntity = _app.Entity(_activeEntity.EntityId);
            // Saving the answer does not rerun the agent; the note asks the user to run it again.
            _agentNote = "Saved your answer. Run the agent again to continue.";
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Marks the request Cancelled with a fixed reason, drops its drafts, saves the app and
        /// confirms in the agent note.
        /// </summary>
        private async Task CancelHumanRequestAsync(VibeHumanRequest request)
        {
            if (_app is null)
                return;
            var stored = _app.HumanRequests.FirstOrDefault(r => r.Id == request.Id);
            if (stored is null)
                return;
            stored.Status = VibeHumanRequestStatus.Cancelled;
            stored.CancelledReason = "Dismissed by user";
            stored.ResolvedUtc = DateTime.UtcNow;
            _humanResponses.Remove(request.Id);
            _humanFieldResponses.Remove(request.Id);
            _app = await Vibes.SaveAppAsync(_app);
            _activeEntity = _app.Entity(_activeEntity.EntityId);
            _agentNote = "Dismissed the request.";
            await InvokeAsync(StateHasChanged);
        }

        // --- Agents ---

        private static string LoopLabel(VibeAgent a) => a.LoopType switch
        {
            VibeAgentLoopType.Manual => "On demand",
            VibeAgentLoopType.Auto => "Auto",
            VibeAgentLoopType.Scheduled => "Scheduled " + string.Join(" & ", a.Schedule?.TimesOfDay ?? new List<string>()),
            VibeAgentLoopType.EventTriggered => a.EventName == "page-open" ? "On open" : "On " + a.EventName,
            _ => a.LoopType.ToString(),
        };

        /// <summary>
        /// Decides which agents run when the page opens. Disabled agents are never due, and Manual
        /// or Scheduled agents are never started from here.
        /// </summary>
        private bool IsDue(VibeAgent a)
        {
            if (!a.Enabled)
                return false;
            // Auto agents run only on the first page open after their creation, since after that
            // LastRunUtc is set.
            if (a.LoopType == VibeAgentLoopType.Auto)
                return a.LastRunUtc is null; // first run only, then it drops off
            // Page-open agents run if they never ran or if at least max(1, MinMinutesBetweenRuns)
            // minutes have passed. A minimum of 0 still means 1 minute; a 30-minute minimum with a
            // run 20 minutes ago is not due.
            if (a.LoopType == VibeAgentLoopType.EventTriggered && a.EventName == "page-open")
                return a.LastRunUtc is null || (DateTime.UtcNow - a.LastRunUtc.Value).TotalMinutes >= Math.Max(1, a.MinMinutesBetweenRuns);
            // Any other event name or loop type is not started on page open.
            return false;
        }

        /// <summary>
        /// Started without awaiting by LoadAppAsync. It runs all due agents in one automatic batch,
        /// and only when at least one is due.
        /// </summary>
        private async Task MaybeRunTriggersAsync()
        {
            if (_app is null)
                return;
            var due = _app.Agents.Where(IsDue).ToList();
            if (due.Count > 0)
                await RunAgentsAsync(due, auto: true);
        }

        // True when this app has any automation activity or config worth surfacing — drives the
        // header 🔔 button. Cheap: a count of unread plus the in-memory list we already loaded,
        // and whether any entity defines automation rules at all.
        private bool HasAutomationSurface =>
            _unreadCount > 0
            || _notifications.Count > 0
            || (_app?.Entities.Any(e => e.Automations.Count > 0) ?? false);

        // Pulls the latest 100 notifications. Wrapped in Task.Run because
        // ListNotificationsAsync touches the synchronous record store.
        private async Task RefreshNotificationsAsync()
        {
            if (_app is null || !_app.IsRecordWorkflow)
                return;
            try
            {
                // Loads at most 100 notifications on the thread pool.
                var all = await Task.Run(() => Vibes.ListNotificationsAsync(_app, false, 100));
                _notifications = all.ToList();
                // The unread count covers only the loaded notifications.
                _unreadCount = _notifications.Count(n => n.ReadUtc is null);
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView notifications failed: " + ex.Message); }
            // A render is requested even when loading failed, so the header reflects whatever
            // state is current.
            StateHasChanged();
        }

        /// <summary>
        /// Refreshes before showing, so the dialog opens with a current list.
        /// </summary>
        private async Task OpenNotificationsAsync()
        {
            await RefreshNotificationsAsync();
            _showNotifications = true;
        }

        /// <summary>
        /// Marks the app's notifications read and then refreshes, even if the mark call failed and
        /// was logged.
        /// </summary>
        private async Task MarkAllNotificationsReadAsync()
        {
            if (_app is null)
                return;
            try { await Vibes.MarkNotificationsReadAsync(_app, null); }
            catch (Exception ex) { MauiProgram.LogToFile("AppView mark notifications read failed: " + ex.Message); }
            await RefreshNotificationsAsync();
        }

        // Automation sweep — fires date-based rules (deadlines, overdue, expiry, anniversary)
        // that nothing else would catch. Silent (no modal; results land in the alert bell).
        private async Task RunAutomationSweepSafeAsync()
        {
            // Only record apps have automations to sweep.
            if (_app is null || !_app.IsRecordWorkflow)
                return;
            try
            {
                // Runs the sweep only when some entity has an enabled automation with a Scheduled
                // trigger; null entries are skipped.
                bool hasDateRules = _app.Entities.Any(e =>
                    e.Automations.Any(a => a is not null && a.Enabled && a.Trigger == VibeAutomationTrigger.Scheduled));
                if (hasDateRules)
                {
                    // Snapshots _app so the background sweep uses the app that was loaded when the
                    // sweep began.
                    var app = _app;
                    var result = await Task.Run(() => Vibes.RunAutomationSweepAsync(app));
                    // The sweep note is updated only when at least one rule fired. Records are
                    // reloaded only when the sweep set field values.
                    if (result.Fired > 0)
                    {
                        _sweepNote = result.Summary;
                        if (result.FieldsSet > 0)
                            await LoadRecordsAsync();
                    }
                }
            }
            catch (Exception ex) { MauiProgram.LogToFile("AppView automation sweep failed: " + ex.Message); }
            // Notifications are refreshed whether or not the sweep ran or failed. InvokeAsync is
            // needed because this method was started without awaiting.
            await InvokeAsync(RefreshNotificationsAsync);
        }

        /// <summary>
        /// A manual "Run now" is a one-agent batch with auto set false.
        /// </summary>
        private Task RunAgentAsync(VibeAgent agent) => RunAgentsAsync(new List<VibeAgent> { agent }, auto: false);

        /// <summary>
        /// Runs the agents one after another on the thread pool, under the shared busy flag. It
        /// then reloads the app and its records and sets a note from the last result. A second call
        /// while busy returns at once.
        /// </summary>
        private async Task RunAgentsAsync(List<VibeAgent> agents, bool auto)
        {
            if (_app is null || _agentBusy)
                return;
            _agentBusy = true;
            // Automatic batches say "Updating…"; a manual run names its first agent, e.g. "Running
            // Fetch prices…".
            _agentNote = auto ? "Updating…" : "Running " + agents[0].Name + "…";
            // Renders once before the first agent starts, so the spinner and disabled buttons
            // appear immediately.
            await InvokeAsync(StateHasChanged);
            try
            {
                VibeAgentRunResult? last = null;
                foreach (var a in agents)
                    last = await Task.Run(() => AgentRunner.RunAsync(_app.Id, a.Id, null, allowUnfinished: !auto));
                // The log shown is from the last agent in the batch, or empty when no result came
                // back.
                _agentLog = last?.Log ?? new List<string>();
                // Reads the app again by slug so changes the runner saved appear on the page, then
                // looks up the same entity in it.
                _app = await Vibes.GetAppBySlugAsync(Slug);
                if (_app is not null)
                    _activeEntity = _app.Entity(_activeEntity.EntityId);
                await LoadRecordsAsync();
                // On success, automatic runs say "Up to date." and manual runs show the summary;
                // otherwise the summary is shown, or "Nothing to do." when there is no result.
                _agentNote = last?.Ok == true ? (auto ? "Up to date." : last.Summary) : last?.Summary ?? "Nothing to do.";
            }
            catch (Exception ex)
            {
                // The failure is logged and the note replaced. The finally block still clears
                // _agentBusy and renders.
                _agentNote = "Agent run failed.";
                MauiProgram.LogToFile("RunAgents failed: " + ex.Message);
            }
            finally { _agentBusy = false; await InvokeAsync(StateHasChanged); }
        }
    }
}
