/*
 * Shows one stored app, found by the route slug, as a read-only inspection page, and hosts the
 * actions that change, export, share or extend it. OnParametersSetAsync loads the definition once
 * per slug through LoadAsync, which also caches the record count and an indented JSON copy.
 * BuildRenderTree and its Render* helpers then read that cached state synchronously. Click
 * handlers set busy flags and note fields, call the app service, the file saver, the share client
 * or a freshly built tool host, and most of them call LoadAsync again so the tables and JSON match
 * the store. Two modal dialogs, one for source text and one for tool editing, are drawn after the
 * page only while their state fields are set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Vibes.App.Services;
using SydeTor.Chat;
using SydeTor.Services.Abstractions;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;
using SydeTor.Vibes.Sharing;
using System.Text.Json;

namespace Vibes.App.Components.Pages;

/// <summary>
/// Peek inside a vibe: the persisted definition surfaced per concern
/// (schema, runtime settings, agents, tools, sources), plus plain-English
/// edits, packaging, CRM sharing and tool authoring.
/// </summary>
[Route("/app/{Slug}/internals")]
public class AppInternals : ComponentBase
{
    /// <summary>
    /// One shared indented serializer setting, used for the raw definition snapshot in LoadAsync
    /// and for pretty-printing tool results in PrettyJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The app service does lookup, record counts, plain-English edits, package export and tool
    /// approval. Store and Http are used only to build the dynamic tool host in ToolHost.
    /// </summary>
    [Inject] private IVibeService Vibes { get; set; } = default!;
    [Inject] private IVibeStore Store { get; set; } = default!;
    [Inject] private IServiceHttpClient Http { get; set; } = default!;
    /// <summary>
    /// Told through NotifyAppsChanged after a successful edit and after every tool save, run or
    /// delete. Approval changes only reload this page.
    /// </summary>
    [Inject] private VibesUiState UiState { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Writes a serialized package to disk for SaveVibeFileAsync. Its result supplies both the ok
    /// flag and the message shown next to the package buttons.
    /// </summary>
    [Inject] private VibeFileSaver FileSaver { get; set; } = default!;
    /// <summary>
    /// Holds pasted package JSON so the /import page can pick it up after ReviewImport navigates
    /// there.
    /// </summary>
    [Inject] private VibeImportStagingService ImportStaging { get; set; } = default!;
    /// <summary>
    /// Route value from /app/{Slug}/internals. A change of slug while the component stays mounted
    /// triggers a fresh load in OnParametersSetAsync.
    /// </summary>
    [Parameter] public string Slug { get; set; } = string.Empty;

    /// <summary>
    /// Null after loading means the lookup found nothing, or a first load failed. BuildRenderTree
    /// then shows the not-found block instead of any section.
    /// </summary>
    private VibeAppDefinition? _app;
    /// <summary>
    /// Cached by LoadAsync and used in the package checkbox label and the overview rows, so it is
    /// only as fresh as the last load.
    /// </summary>
    private int _recordCount;
    /// <summary>
    /// Indented JSON of the whole definition, rebuilt on every successful load. It feeds both the
    /// raw-definition block and the generated-JSON source dialog.
    /// </summary>
    private string _json = string.Empty;
    /// <summary>
    /// Starts true so the first render, before OnParametersSetAsync has finished, shows the loading
    /// placeholder instead of the not-found block.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Slug of the last load. OnParametersSetAsync compares against it so a re-render with the same
    /// parameters does not reload.
    /// </summary>
    private string? _loadedSlug;
    /// <summary>
    /// Tracks which slug the CRM URL and token were read for. Later reloads after edits or tool
    /// changes then keep what the user typed in those inputs instead of rereading storage.
    /// </summary>
    private string? _crmLoadedSlug;
    private bool _showJson;
    /// <summary>
    /// While true, BuildRenderTree appends the source dialog. Title, path, text and error are
    /// filled by the two Open* methods and cleared by CloseSourceDialog.
    /// </summary>
    private bool _sourceDialogOpen;
    private string _sourceDialogTitle = string.Empty;
    private string _sourceDialogPath = string.Empty;
    private string _sourceDialogText = string.Empty;
    /// <summary>
    /// When set, the dialog body shows this message instead of the text block. Setting it is how
    /// the open methods signal a missing, oversized or unreadable file.
    /// </summary>
    private string? _sourceDialogError;
    /// <summary>
    /// Plain-English change request, bound to the shape textarea. A blank value disables the Apply
    /// button and makes ApplyEditAsync return at once.
    /// </summary>
    private string _editPrompt = string.Empty;
    private bool _editing;
    /// <summary>
    /// Chooses the success or error class for _editNote, which holds either the service's message
    /// or a fixed fallback text.
    /// </summary>
    private bool _editOk;
    private string? _editNote;
    /// <summary>
    /// Set only when an edit succeeds. It survives the reload that follows, so the header keeps
    /// showing the last applied change.
    /// </summary>
    private string? _savedBanner;

    // Import / export state.
    private string? _pkgJson;
    /// <summary>
    /// Shared by Save-as-file and Export, so only one of them runs at a time. It does not block the
    /// CRM push, which has its own flag.
    /// </summary>
    private bool _pkgBusy;
    /// <summary>
    /// Defaults to including data. The same flag also decides whether the CRM push carries records.
    /// </summary>
    private bool _pkgIncludeRecords = true;
    private bool _pkgOk;
    private string? _pkgNote;
    private string _importJson = string.Empty;
    /// <summary>
    /// Preference key for the import URL the user last pushed to. Read first by
    /// LoadCrmShareSettingsAsync, before the shared connection URL.
    /// </summary>
    private const string CrmUrlPref = "vibes.crm.import_url";
    /// <summary>
    /// The share token lives in secure storage under this key, not in plain preferences like the
    /// URL.
    /// </summary>
    private const string CrmTokenKey = "vibes.crm.share_token";
    private string _crmUrl = string.Empty;
    private string _crmToken = string.Empty;
    private bool _crmBusy;
    private bool _crmOk;
    private string? _crmNote;

    // Tool CRUD state: the dialog edits either an existing tool or a new one.
    private VibeAgentTool? _tool;
    /// <summary>
    /// Decides the dialog title, whether Delete shows, and whether the primary button reads Create
    /// or Save.
    /// </summary>
    private bool _toolIsNew;
    /// <summary>
    /// Editable copies of the tool's text, written back to the app only through DefineAsync in
    /// SaveCurrentToolAsync.
    /// </summary>
    private string _toolName = "", _toolDescription = "", _toolCode = "", _toolReturns = "";
    /// <summary>
    /// Copies of the tool's parameters that the dialog rows edit in place. Unnamed rows are dropped
    /// when saving and skipped in the test panel.
    /// </summary>
    private readonly List<VibeToolParam> _toolParams = new();
    /// <summary>
    /// Test-run input values keyed by parameter name. Values stay strings or null and are passed
    /// that way to the tool call.
    /// </summary>
    private readonly Dictionary<string, string?> _args = new();
    private string? _toolOutput;
    private string? _toolSaveError;
    private string? _toolSaved;
    /// <summary>
    /// Page-level error from approving or blocking, shown above the tool list rather than inside
    /// the dialog.
    /// </summary>
    private string? _toolApprovalError;
    private bool _toolRunOk;
    /// <summary>
    /// Guards save, run, delete and approval changes against overlapping clicks. It also disables
    /// their buttons.
    /// </summary>
    private bool _toolBusy;

    /// <summary>
    /// Seeded into the code box for a new tool. It shows the Input and Web members a tool body can
    /// use, and ends with a return value that the host serializes.
    /// </summary>
    private const string StarterCode = """
        // Read args from Input["name"]; call APIs with await Web.Get(url).
        var city = Input["city"]?.ToString();
        var body = await Web.Get($"https://wttr.in/{city}?format=j1");
        using var doc = JsonDocument.Parse(body);
        var c = doc.RootElement.GetProperty("current_condition")[0];
        return new { tempC = c.GetProperty("temp_C").GetString() };
        """;

    /// <summary>
    /// Picks the checkbox text by app kind, with a plural only when the count is not 1. For
    /// example, an arcade app with 1 stored row reads "include run data (1 run)", and a record app
    /// with 3 reads "include data (3 records)". A null app falls through to the utility text.
    /// </summary>
    private string PackageDataLabel => _app?.IsArcadeGame ?? false
        ? $"include run data ({_recordCount} run{(_recordCount == 1 ? "" : "s")})"
        : _app?.IsRecordWorkflow == true
            ? $"include data ({_recordCount} record{(_recordCount == 1 ? "" : "s")})"
            : "include utility app state";

    /// <summary>
    /// Property patterns are tried top to bottom, so an app with several kind flags gets the first
    /// matching hint. A null app matches none of the property patterns and gets the record-app
    /// example.
    /// </summary>
    private string EditPlaceholder =>
        _app switch
        {
            { IsArcadeGame: true } => "make the enemies more aggressive and make them move around the whole maze",
            { IsAppLauncher: true } => "show desktop shortcuts first and rename it Quick Launch",
            { IsCalendarWeather: true } => "the weather graphics are lousy. can you use more colorful ones like the ones apple uses",
            { IsSystemTroubleshooter: true } => "also check network adapters and recent high-memory processes",
            _ => "add a status field with To do, Doing, Done",
        };

    /// <summary>
    /// Sequence numbers passed to the builder are fixed per source location. Blazor diffs by them,
    /// so elements produced inside loops reuse the same numbers on each pass, and the numbers must
    /// not be renumbered by hand in ways that shift existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While loading, nothing else is rendered, so no section can read a half-updated _app.
        if (_loading)
        {
            builder.AddMarkupContent(0, "<div class=\"vibe-loading\">Loading…</div>");
            return;
        }
        // Not found, or a first load that threw, both end up here with a link back to the app
        // list.
        if (_app is null)
        {
            builder.AddMarkupContent(1, "<div class=\"vibe-empty\"><div class=\"vibe-empty__icon\">🔍</div> <h1>App not found</h1> <a class=\"vibe-btn vibe-btn--primary\" href=\"/\">Back to your apps</a></div>");
            return;
        }

        var app = _app;
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vibe-page");
        // The app's accent colour is exposed as a CSS custom property on the page root, so child
        // styles can pick it up.
        builder.AddAttribute(4, "style", "--accent:" + app.AccentColor);
        // Sections render in a fixed order inside one page div. The spacer markup between some of
        // them keeps whitespace between sibling elements.
        RenderHeader(builder, app);
        RenderShapeSection(builder, app);
        builder.AddMarkupContent(72, " ");
        RenderShareSection(builder);
        builder.AddMarkupContent(171, " ");
        RenderOverview(builder, app);
        builder.AddMarkupContent(253, " ");
        RenderFunctionSettings(builder, app);
        RenderFields(builder, app);
        RenderViews(builder, app);
        builder.AddMarkupContent(369, " ");
        RenderAgents(builder, app);
        RenderRuntimeSource(builder);
        builder.AddMarkupContent(434, " ");
        RenderTools(builder, app);
        RenderRawDefinition(builder);
        builder.CloseElement();

        // Both dialogs are appended after the page div closes, so their overlays are siblings of
        // the page rather than nested in a section.
        if (_sourceDialogOpen)
            RenderSourceDialog(builder);
        // The dialog receives the current _tool reference. After a reload that reference is
        // replaced by ReloadAfterToolChangeAsync, or set to null, which closes the dialog.
        if (_tool is not null)
            RenderToolDialog(builder, _tool);
    }

    /// <summary>
    /// Builds the header with the icon, the quoted app name, a back link, and a Customize link that
    /// exists only for record-workflow apps.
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
        builder.AddMarkupContent(15, "Inside “");
        builder.AddContent(16, app.Name);
        builder.AddMarkupContent(17, "”");
        builder.CloseElement();
        builder.AddMarkupContent(18, " ");
        builder.AddMarkupContent(19, "<p class=\"vibe-muted\">The app definition, runtime settings, agents, tools and source pointers behind this app — and how to shape it with words.</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "vibe-apphead__actions");
        builder.OpenElement(23, "a");
        builder.AddAttribute(24, "class", "vibe-btn");
        builder.AddAttribute(25, "href", "/app/" + app.Slug);
        builder.AddMarkupContent(26, "← Back to app");
        builder.CloseElement();
        if (app.IsRecordWorkflow)
        {
            builder.OpenElement(27, "a");
            builder.AddAttribute(28, "class", "vibe-btn");
            // The design route is offered only when IsRecordWorkflow is true, since the other
            // branches have no record schema to customize.
            builder.AddAttribute(29, "href", "/app/" + app.Slug + "/design");
            builder.AddMarkupContent(30, "🎛 Customize");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The banner stays until a later successful edit replaces it. Nothing in this component
        // clears it.
        if (_savedBanner is not null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "vibe-alert vibe-alert--ok vibe-savedbanner");
            builder.AddMarkupContent(33, "✓ ");
            builder.AddContent(34, _savedBanner);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the plain-English edit box, whose help text depends on the app kind, the Apply
    /// button and result note, and the prompt the app was first created from.
    /// </summary>
    private void RenderShapeSection(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.OpenElement(35, "section");
        builder.AddAttribute(36, "class", "vibe-settings-card vibe-internals__shape");
        builder.AddMarkupContent(37, "<h2>✨ Shape it with words</h2> ");
        builder.OpenElement(38, "p");
        builder.AddAttribute(39, "class", "vibe-muted");
        // Each kind flag is checked in the same order as EditPlaceholder, so help text and
        // placeholder describe the same kind.
        if (app.IsArcadeGame)
            builder.AddContent(40, "Everything below is generated from plain English. Describe changes to the game theme, colors, maze, enemies, or controls and Vibes rewrites the playable app settings.");
        else if (app.IsAppLauncher)
            builder.AddContent(41, "Everything below is generated from plain English. Describe changes to the launcher title, launch behavior, or the way installed apps are shown.");
        else if (app.IsCalendarWeather)
            builder.AddContent(42, "Everything below is generated from plain English. Describe changes to the forecast lookahead, default location, hourly display, hourly graphics, title, or generated function settings for how the SwarmMarshal calendar weather view should behave.");
        else if (app.IsSystemTroubleshooter)
            builder.AddContent(43, "Everything below is generated from plain English. Describe changes to the diagnostics, screenshot handling, title, or generated function settings for how the system troubleshooting chat should behave.");
        else
            builder.AddMarkupContent(44, "Everything below is generated from plain English. Describe a change — “add a priority field”, “rename Notes to Details”, “add an agent that fills in prices every morning” — and it rewrites the app definition and any generated tools, keeping your existing records.");
        builder.CloseElement();
        builder.AddMarkupContent(45, " ");

        builder.OpenElement(46, "textarea");
        builder.AddAttribute(47, "class", "vibe-input");
        builder.AddAttribute(48, "rows", "3");
        builder.AddAttribute(49, "placeholder", EditPlaceholder);
        // Two-way binding: the value attribute is formatted from _editPrompt, and the change
        // binder writes back. _editPrompt, and with it the Apply button's disabled state, updates
        // when the browser raises change, not on each keystroke.
        builder.AddAttribute(50, "value", BindConverter.FormatValue(_editPrompt));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editPrompt = value, _editPrompt));
        // Tells the renderer that the change event updates the value attribute, so the next diff
        // does not overwrite the text the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "vibe-internals__shapefoot");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyEditAsync));
        // Disabled while an edit runs or the prompt is blank. This matches the early return in
        // ApplyEditAsync.
        builder.AddAttribute(58, "disabled", _editing || string.IsNullOrWhiteSpace(_editPrompt));
        if (_editing)
            builder.AddMarkupContent(59, "<span class=\"vibe-spinner\"></span>");
        builder.OpenElement(60, "span");
        builder.AddContent(61, _editing ? "Applying…" : "Apply change");
        builder.CloseElement();
        builder.CloseElement();
        // The note shows the service message on success, or either the service message or a fixed
        // retry hint on failure.
        if (_editNote is not null)
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", _editOk ? "vibe-bool--yes" : "vibe-field__error");
            builder.AddContent(64, _editNote);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The original prompt block is skipped when blank, for example for apps that were created
        // without one.
        if (!string.IsNullOrWhiteSpace(app.SourcePrompt))
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "vibe-internals__prompt");
            builder.AddMarkupContent(67, "<span class=\"vibe-section-h\" style=\"margin:0 0 6px\">Originally created from</span> ");
            builder.OpenElement(68, "blockquote");
            builder.AddMarkupContent(69, "“");
            builder.AddContent(70, app.SourcePrompt);
            builder.AddMarkupContent(71, "”");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the move-this-app card: the package checkbox and export buttons, the exported JSON,
    /// an import panel and a CRM push panel. The last two sit in collapsible details elements.
    /// </summary>
    private void RenderShareSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(73, "section");
        builder.AddAttribute(74, "class", "vibe-settings-card vibe-internals__share");
        builder.AddMarkupContent(75, "<h2>📦 Move this app</h2> ");
        builder.AddMarkupContent(76, "<p class=\"vibe-muted\"> A vibe is fully described by its definition — schema, fields, views, agents and the C# it runs. Export it as a portable package to recreate it <em>exactly</em> anywhere, or import one a teammate shared. Unlike the original prompt, a package is deterministic: same package, same app. </p> ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "vibe-internals__shapefoot");
        builder.OpenElement(79, "label");
        builder.AddAttribute(80, "class", "vibe-checkline");
        builder.OpenElement(81, "input");
        builder.AddAttribute(82, "type", "checkbox");
        // The checkbox binds to _pkgIncludeRecords. Its label text comes from PackageDataLabel, so
        // it names runs, records or utility state.
        builder.AddAttribute(83, "checked", BindConverter.FormatValue(_pkgIncludeRecords));
        builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _pkgIncludeRecords = value, _pkgIncludeRecords));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(85, " ");
        builder.AddContent(86, PackageDataLabel);
        builder.CloseElement();
        builder.AddMarkupContent(87, " ");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveVibeFileAsync));
        // Both package buttons share _pkgBusy, so starting one disables the other until it
        // finishes.
        builder.AddAttribute(91, "disabled", _pkgBusy);
        builder.AddMarkupContent(92, "💾 Save as .vibe file");
        builder.CloseElement();
        builder.AddMarkupContent(93, " ");
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "class", "vibe-btn");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddAttribute(97, "disabled", _pkgBusy);
        builder.AddMarkupContent(98, "⬇ Export package");
        builder.CloseElement();
        if (_pkgNote is not null)
        {
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", _pkgOk ? "vibe-bool--yes" : "vibe-field__error");
            builder.AddContent(101, _pkgNote);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The exported text stays visible, along with a copy button, after Export succeeds once.
        // Later exports replace it.
        if (_pkgJson is not null)
        {
            builder.OpenElement(102, "textarea");
            builder.AddAttribute(103, "class", "vibe-input vibe-mono");
            builder.AddAttribute(104, "rows", "6");
            // Added with no value, so the textarea gets a bare readonly attribute; the user can
            // select and copy but not edit it.
            builder.AddAttribute(105, "readonly");
            builder.AddContent(106, _pkgJson);
            builder.CloseElement();
            builder.AddMarkupContent(107, " ");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "vibe-internals__shapefoot");
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "vibe-btn");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyExportAsync));
            builder.AddMarkupContent(113, "📋 Copy to clipboard");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(114, "details");
        builder.AddAttribute(115, "class", "vibe-internals__import");
        builder.AddMarkupContent(116, "<summary class=\"vibe-section-h\">Import a vibe</summary> ");
        builder.AddMarkupContent(117, "<p class=\"vibe-muted\"> Open a <code>.vibe</code> file or paste a package to create a brand-new app from it. You'll review exactly what it creates and can do before anything installs. </p> ");
        builder.OpenElement(118, "textarea");
        builder.AddAttribute(119, "class", "vibe-input vibe-mono");
        builder.AddAttribute(120, "rows", "5");
        builder.AddAttribute(121, "placeholder", "{ \"format\": \"swarm.vibe.package\", ... }");
        builder.AddAttribute(122, "value", BindConverter.FormatValue(_importJson));
        builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _importJson = value, _importJson));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(124, " ");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "vibe-internals__shapefoot");
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "class", "vibe-btn");
        // Opening a file goes straight to the import page without staging anything; only the paste
        // path stages text first.
        builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/import")));
        builder.AddMarkupContent(130, "📂 Open a .vibe file…");
        builder.CloseElement();
        builder.AddMarkupContent(131, " ");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "class", "vibe-btn");
        builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteImportAsync));
        builder.AddMarkupContent(135, "📥 Paste from clipboard");
        builder.CloseElement();
        builder.AddMarkupContent(136, " ");
        builder.OpenElement(137, "button");
        builder.AddAttribute(138, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReviewImport));
        // Review stays disabled until the pasted text has non-whitespace content. ReviewImport
        // repeats the check.
        builder.AddAttribute(140, "disabled", string.IsNullOrWhiteSpace(_importJson));
        builder.AddMarkupContent(141, "<span>Review &amp; import</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(142, " ");

        builder.OpenElement(143, "details");
        builder.AddAttribute(144, "class", "vibe-internals__import");
        builder.AddMarkupContent(145, "<summary class=\"vibe-section-h\">Share to your team’s SwarmCRM</summary> ");
        builder.AddMarkupContent(146, "<p class=\"vibe-muted\"> Push this app to your CRM so your team can run it live. In your CRM open the <strong>Vibe Apps</strong> page, generate a share token, and paste the import URL + token here. </p> ");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "class", "vibe-input");
        // Placeholder only; the real URL comes from LoadCrmShareSettingsAsync or from what the
        // user types.
        builder.AddAttribute(149, "placeholder", "https://yourteam.teamdesk.example/api/vibes/import");
        builder.AddAttribute(150, "value", BindConverter.FormatValue(_crmUrl));
        builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _crmUrl = value, _crmUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(152, " ");
        builder.OpenElement(153, "input");
        builder.AddAttribute(154, "class", "vibe-input");
        // The token input is a password field so the value loaded from secure storage is not shown
        // in clear text.
        builder.AddAttribute(155, "type", "password");
        builder.AddAttribute(156, "placeholder", "paste your share token");
        builder.AddAttribute(157, "value", BindConverter.FormatValue(_crmToken));
        builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _crmToken = value, _crmToken));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(159, " ");
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "vibe-internals__shapefoot");
        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShareToCrmAsync));
        // The push needs a URL and a token, and is blocked while a push is in flight.
        builder.AddAttribute(165, "disabled", _crmBusy || string.IsNullOrWhiteSpace(_crmUrl) || string.IsNullOrWhiteSpace(_crmToken));
        if (_crmBusy)
            builder.AddMarkupContent(166, "<span class=\"vibe-spinner\"></span>");
        builder.AddMarkupContent(167, "<span>📤 Push to my CRM</span>");
        builder.CloseElement();
        if (_crmNote is not null)
        {
            builder.OpenElement(168, "span");
            builder.AddAttribute(169, "class", _crmOk ? "vibe-bool--yes" : "vibe-field__error");
            builder.AddContent(170, _crmNote);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the key-value overview. The middle rows depend on kind: arcade apps show game and
    /// run rows, other non-record apps show a surface summary, and record apps show the stored
    /// entity and count.
    /// </summary>
    private void RenderOverview(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.AddMarkupContent(172, "<h2 class=\"vibe-section-h\">Overview</h2> ");
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "vibe-tablewrap vibe-internals__kv");
        builder.OpenElement(175, "dl");

        builder.OpenElement(176, "div");
        builder.AddMarkupContent(177, "<dt>App id</dt>");
        builder.OpenElement(178, "dd");
        builder.OpenElement(179, "code");
        builder.AddContent(180, app.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, " ");

        builder.OpenElement(182, "div");
        builder.AddMarkupContent(183, "<dt>Slug</dt>");
        builder.OpenElement(184, "dd");
        builder.OpenElement(185, "code");
        builder.AddContent(186, app.Slug);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(187, " ");

        builder.OpenElement(188, "div");
        builder.AddMarkupContent(189, "<dt>Type</dt>");
        builder.OpenElement(190, "dd");
        builder.AddContent(191, AppTypeLabel);
        builder.CloseElement();
        builder.CloseElement();

        // Arcade is tested before the record-workflow flag, so an arcade app never shows the
        // Stores row.
        if (app.IsArcadeGame)
        {
            builder.OpenElement(192, "div");
            builder.AddMarkupContent(193, "<dt>Game</dt>");
            builder.OpenElement(194, "dd");
            builder.AddContent(195, GameSummary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(196, " ");
            builder.OpenElement(197, "div");
            builder.AddMarkupContent(198, "<dt>Run data</dt>");
            builder.OpenElement(199, "dd");
            builder.AddContent(200, _recordCount);
            builder.AddContent(201, " run");
            builder.AddContent(202, _recordCount == 1 ? "" : "s");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!app.IsRecordWorkflow)
        {
            builder.OpenElement(203, "div");
            builder.AddMarkupContent(204, "<dt>Surface</dt>");
            builder.OpenElement(205, "dd");
            builder.AddContent(206, UtilitySummary);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(207, "div");
            builder.AddMarkupContent(208, "<dt>Stores</dt>");
            builder.OpenElement(209, "dd");
            builder.AddContent(210, app.Schema.EntityName);
            builder.AddContent(211, " ");
            builder.OpenElement(212, "span");
            builder.AddAttribute(213, "class", "vibe-muted");
            builder.AddContent(214, "/ ");
            builder.AddContent(215, app.Schema.EntityNamePlural);
            builder.CloseElement();
            builder.AddMarkupContent(216, " · ");
            builder.AddContent(217, _recordCount);
            builder.AddContent(218, " record");
            builder.AddContent(219, _recordCount == 1 ? "" : "s");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Listed only for multi-entity apps, using the plural name of every entity in definition
        // order.
        if (app.IsMultiEntity)
        {
            builder.OpenElement(220, "div");
            builder.AddMarkupContent(221, "<dt>Entities</dt>");
            builder.OpenElement(222, "dd");
            builder.AddContent(223, string.Join(", ", app.Entities.Select(e => e.EntityNamePlural)));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(224, "div");
        builder.AddMarkupContent(225, "<dt>Title field</dt>");
        builder.OpenElement(226, "dd");
        builder.OpenElement(227, "code");
        // ResolveTitleField can return null, for example when no field can serve as a title; a
        // dash is shown then.
        builder.AddContent(228, app.Schema.ResolveTitleField() ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(229, " ");

        builder.OpenElement(230, "div");
        builder.AddMarkupContent(231, "<dt>Backing table</dt>");
        builder.OpenElement(232, "dd");
        builder.OpenElement(233, "code");
        // The table name is built here from the slug for display, for example slug reading-list
        // gives vibe_reading-list.
        builder.AddContent(234, "vibe_");
        builder.AddContent(235, app.Slug);
        builder.CloseElement();
        builder.AddContent(236, " ");
        builder.AddMarkupContent(237, "<span class=\"vibe-muted\">(one SQLite column per field)</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(238, " ");

        builder.OpenElement(239, "div");
        builder.AddMarkupContent(240, "<dt>Created</dt>");
        builder.OpenElement(241, "dd");
        // Stored times are UTC and shown in local time with the short general pattern.
        builder.AddContent(242, app.CreatedUtc.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(243, " ");

        builder.OpenElement(244, "div");
        builder.AddMarkupContent(245, "<dt>Last updated</dt>");
        builder.OpenElement(246, "dd");
        builder.AddContent(247, app.UpdatedUtc.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(248, " ");

        builder.OpenElement(249, "div");
        builder.AddMarkupContent(250, "<dt>Pinned</dt>");
        builder.OpenElement(251, "dd");
        builder.AddContent(252, app.Pinned ? "Yes" : "No");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders function settings as a table. The heading count is always shown, and an explanatory
    /// card replaces the table when the count is zero.
    /// </summary>
    private void RenderFunctionSettings(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.OpenElement(254, "h2");
        builder.AddAttribute(255, "class", "vibe-section-h");
        builder.AddMarkupContent(256, "Function settings · ");
        builder.AddContent(257, app.FunctionSettings.Count);
        builder.CloseElement();

        if (app.FunctionSettings.Count == 0)
        {
            builder.AddMarkupContent(258, "<div class=\"vibe-settings-card vibe-muted\">No generated function settings yet. Builders and agents create these when app behavior needs a persistent knob that is not ordinary record data.</div>");
            return;
        }

        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "vibe-tablewrap");
        builder.OpenElement(261, "table");
        builder.AddAttribute(262, "class", "vibe-table vibe-internals__static");
        builder.AddMarkupContent(263, "<thead><tr><th>Key</th><th>Value</th><th>Type</th><th>Scope</th><th>Description</th><th>Updated</th></tr></thead> ");
        builder.OpenElement(264, "tbody");
        // Sorted by scope and then key, so settings of the same scope sit together whatever order
        // they were stored in.
        foreach (var setting in app.FunctionSettings.OrderBy(s => s.Scope).ThenBy(s => s.Key))
        {
            builder.OpenElement(265, "tr");
            builder.OpenElement(266, "td");
            builder.OpenElement(267, "code");
            builder.AddContent(268, setting.Key);
            builder.CloseElement();
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "vibe-muted");
            builder.AddContent(271, setting.Label);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(272, " ");
            builder.OpenElement(273, "td");
            builder.OpenElement(274, "code");
            builder.AddContent(275, setting.Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(276, " ");
            builder.OpenElement(277, "td");
            builder.OpenElement(278, "span");
            builder.AddAttribute(279, "class", "vibe-pill");
            builder.AddContent(280, setting.ValueType);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(281, " ");
            builder.OpenElement(282, "td");
            builder.AddAttribute(283, "class", "vibe-muted");
            builder.AddContent(284, setting.Scope);
            builder.CloseElement();
            builder.AddMarkupContent(285, " ");
            builder.OpenElement(286, "td");
            builder.AddAttribute(287, "class", "vibe-muted");
            builder.AddContent(288, setting.Description);
            builder.CloseElement();
            builder.AddMarkupContent(289, " ");
            builder.OpenElement(290, "td");
            builder.AddAttribute(291, "class", "vibe-muted");
            builder.AddContent(292, setting.UpdatedUtc.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one field table per entity. The entity name prefix and the primary pill appear only
    /// when the app has more than one entity.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        foreach (var entity in app.Entities)
        {
            builder.OpenElement(293, "h2");
            builder.AddAttribute(294, "class", "vibe-section-h");
            if (app.IsMultiEntity)
            {
                builder.AddContent(295, entity.EntityName);
                builder.AddMarkupContent(296, " · ");
            }
            builder.AddMarkupContent(297, "Fields · ");
            builder.AddContent(298, entity.Fields.Count);
            if (app.IsMultiEntity && entity.IsPrimary)
                builder.AddMarkupContent(299, "<span class=\"vibe-pill\">primary</span>");
            builder.CloseElement();
            builder.AddMarkupContent(300, " ");

            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "vibe-tablewrap");
            builder.OpenElement(303, "table");
            builder.AddAttribute(304, "class", "vibe-table vibe-internals__static");
            builder.AddMarkupContent(305, "<thead><tr><th>Label</th><th>Name</th><th>Type</th><th>Required</th> <th>Stored as</th><th>In list</th><th>In form</th><th>Options / detail</th></tr></thead> ");
            builder.OpenElement(306, "tbody");
            foreach (var field in entity.Fields)
            {
                builder.OpenElement(307, "tr");
                builder.OpenElement(308, "td");
                builder.AddContent(309, field.Label);
                // A field gets the title pill when it is flagged as title or when it is the field
                // ResolveTitleField picks, so the pill still shows when no field carries the flag.
                if (field.IsTitle || field.Name == entity.ResolveTitleField())
                    builder.AddMarkupContent(310, "<span class=\"vibe-pill\">title</span>");
                builder.CloseElement();
                builder.AddMarkupContent(311, " ");
                builder.OpenElement(312, "td");
                builder.OpenElement(313, "code");
                builder.AddContent(314, field.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(315, " ");
                builder.OpenElement(316, "td");
                builder.OpenElement(317, "span");
                builder.AddAttribute(318, "class", "vibe-pill");
                builder.AddContent(319, field.Type);
                builder.CloseElement();
                if (field.IsWorkflow)
                    builder.AddMarkupContent(320, "<span class=\"vibe-pill\">workflow</span>");
                builder.CloseElement();
                builder.AddMarkupContent(321, " ");
                builder.OpenElement(322, "td");
                builder.AddContent(323, field.Required ? "Yes" : "—");
                builder.CloseElement();
                builder.AddMarkupContent(324, " ");
                builder.OpenElement(325, "td");
                builder.OpenElement(326, "code");
                // Computed fields have no stored column, so a dash replaces their SQL type.
                builder.AddContent(327, field.IsComputed ? "—" : field.SqlType);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(328, " ");
                builder.OpenElement(329, "td");
                builder.AddContent(330, field.ShowInList ? "✓" : "—");
                builder.CloseElement();
                builder.AddMarkupContent(331, " ");
                builder.OpenElement(332, "td");
                builder.AddContent(333, field.ShowInForm ? "✓" : "—");
                builder.CloseElement();
                builder.AddMarkupContent(334, " ");
                builder.OpenElement(335, "td");
                builder.AddAttribute(336, "class", "vibe-muted");
                // FieldDetail turns references, rollups, formulas, workflows and options into one
                // short text.
                builder.AddContent(337, FieldDetail(app, field));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the primary schema's views with kind, grouping, filters and sort direction.
    /// </summary>
    private void RenderViews(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.OpenElement(338, "h2");
        builder.AddAttribute(339, "class", "vibe-section-h");
        builder.AddMarkupContent(340, "Views · ");
        builder.AddContent(341, app.Schema.Views.Count);
        builder.CloseElement();
        builder.AddMarkupContent(342, " ");
        builder.OpenElement(343, "div");
        builder.AddAttribute(344, "class", "vibe-tablewrap");
        builder.OpenElement(345, "table");
        builder.AddAttribute(346, "class", "vibe-table vibe-internals__static");
        builder.AddMarkupContent(347, "<thead><tr><th>Name</th><th>Kind</th><th>Group by</th><th>Filters</th><th>Sort</th></tr></thead> ");
        builder.OpenElement(348, "tbody");
        foreach (var view in app.Schema.Views)
        {
            builder.OpenElement(349, "tr");
            builder.OpenElement(350, "td");
            builder.AddContent(351, view.Name);
            builder.CloseElement();
            builder.AddMarkupContent(352, " ");
            builder.OpenElement(353, "td");
            builder.OpenElement(354, "span");
            builder.AddAttribute(355, "class", "vibe-pill");
            builder.AddContent(356, view.Kind);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(357, " ");
            builder.OpenElement(358, "td");
            builder.AddAttribute(359, "class", "vibe-muted");
            builder.AddContent(360, view.GroupByField ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(361, " ");
            builder.OpenElement(362, "td");
            builder.AddAttribute(363, "class", "vibe-muted");
            // An empty filter list shows a dash instead of calling DescribeViewFilters, which
            // would otherwise join nothing into an empty cell.
            builder.AddContent(364, view.Filters.Count == 0 ? "—" : DescribeViewFilters(view));
            builder.CloseElement();
            builder.AddMarkupContent(365, " ");
            builder.OpenElement(366, "td");
            builder.AddAttribute(367, "class", "vibe-muted");
            // Sort reads as the field name plus an arrow, for example "Due ↓" when SortDescending
            // is true, or a dash when no sort field is set.
            builder.AddContent(368, view.SortField is null ? "—" : view.SortField + " " + (view.SortDescending ? "↓" : "↑"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one card per agent with its loop label, enabled state, last run, description, goal
    /// and allowed tools.
    /// </summary>
    private void RenderAgents(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.OpenElement(370, "h2");
        builder.AddAttribute(371, "class", "vibe-section-h");
        builder.AddMarkupContent(372, "Agents · ");
        builder.AddContent(373, app.Agents.Count);
        builder.CloseElement();

        // With no agents, a kind-specific sentence from NoAgentsMessage stands in for the cards.
        if (app.Agents.Count == 0)
        {
            builder.OpenElement(374, "div");
            builder.AddAttribute(375, "class", "vibe-settings-card vibe-muted");
            builder.AddContent(376, NoAgentsMessage);
            builder.CloseElement();
            return;
        }

        foreach (var agent in app.Agents)
        {
            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "vibe-settings-card");
            builder.OpenElement(379, "div");
            builder.AddAttribute(380, "class", "vibe-provider__head");
            builder.OpenElement(381, "div");
            builder.OpenElement(382, "strong");
            builder.AddContent(383, agent.Name);
            builder.CloseElement();
            builder.AddMarkupContent(384, " ");
            builder.OpenElement(385, "span");
            builder.AddAttribute(386, "class", "vibe-pill");
            builder.AddContent(387, LoopLabel(agent));
            builder.CloseElement();
            if (!agent.Enabled)
                builder.AddMarkupContent(388, "<span class=\"vibe-pill vibe-field__error\">disabled</span>");
            builder.CloseElement();
            // Last-run details appear only once the agent has run. Any status other than the exact
            // string ok is shown with the failure style.
            if (agent.LastRunUtc is { } lastRun)
            {
                var ok = agent.LastRunStatus == "ok";
                builder.OpenElement(389, "span");
                builder.AddAttribute(390, "class", ok ? "vibe-bool--yes" : "vibe-field__error");
                builder.AddContent(391, ok ? "✓" : "✗");
                builder.AddContent(392, " ");
                builder.AddContent(393, agent.LastRunSummary);
                builder.AddMarkupContent(394, " ");
                builder.OpenElement(395, "span");
                builder.AddAttribute(396, "class", "vibe-muted");
                builder.AddMarkupContent(397, "· ");
                builder.AddContent(398, lastRun.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(agent.Description))
            {
                builder.OpenElement(399, "div");
                builder.AddAttribute(400, "class", "vibe-agentcard__desc");
                builder.AddContent(401, agent.Description);
                builder.CloseElement();
            }
            builder.AddMarkupContent(402, "<div class=\"vibe-field__help\">Goal (plain English, sent to the model each run):</div> ");
            builder.OpenElement(403, "blockquote");
            builder.AddAttribute(404, "class", "vibe-internals__instruction");
            builder.AddContent(405, agent.Instruction);
            builder.CloseElement();
            // Tool ids are mapped back to names through ToolName. An id with no matching tool is
            // shown as the raw id.
            if (agent.EnabledToolIds.Count > 0)
            {
                builder.OpenElement(406, "div");
                builder.AddAttribute(407, "class", "vibe-field__help");
                builder.AddContent(408, "Allowed tools: ");
                builder.AddContent(409, string.Join(", ", agent.EnabledToolIds.Select(ToolName)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the runtime-source card: a kind-specific summary, a button for the generated JSON,
    /// and a list of repository-relative files with a View button each.
    /// </summary>
    private void RenderRuntimeSource(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(410, "<h2 class=\"vibe-section-h\">Runtime source</h2> ");
        builder.OpenElement(411, "div");
        builder.AddAttribute(412, "class", "vibe-settings-card");
        builder.OpenElement(413, "p");
        builder.AddAttribute(414, "class", "vibe-muted");
        builder.AddContent(415, RuntimeSourceSummary);
        builder.CloseElement();
        builder.AddMarkupContent(416, " ");
        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "vibe-internals__source-actions");
        builder.OpenElement(419, "button");
        builder.AddAttribute(420, "class", "vibe-btn vibe-btn--sm");
        builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGeneratedDefinitionSource));
        builder.AddContent(422, "View generated JSON");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(423, " ");
        builder.OpenElement(424, "ul");
        builder.AddAttribute(425, "class", "vibe-internals__source vibe-internals__sourcelist");
        // Each button's lambda captures its own loop variable, so every View source button opens
        // the file listed beside it.
        foreach (var source in RuntimeSourceFiles)
        {
            builder.OpenElement(426, "li");
            builder.OpenElement(427, "code");
            builder.AddContent(428, source);
            builder.CloseElement();
            builder.AddMarkupContent(429, " ");
            builder.OpenElement(430, "button");
            builder.AddAttribute(431, "class", "vibe-btn vibe-btn--sm");
            // The handler returns the read task, so the dialog opens immediately and is filled or
            // errored once the file read completes.
            builder.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRuntimeSourceAsync(source)));
            builder.AddContent(433, "View source");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the tool header with the New button, any approval error, then one card per tool with
    /// its status, actions, parameters and C# body.
    /// </summary>
    private void RenderTools(RenderTreeBuilder builder, VibeAppDefinition app)
    {
        builder.OpenElement(435, "div");
        builder.AddAttribute(436, "class", "vibe-internals__toolshead");
        builder.OpenElement(437, "h2");
        builder.AddAttribute(438, "class", "vibe-section-h");
        builder.AddAttribute(439, "style", "margin:0");
        builder.AddMarkupContent(440, "Tools · ");
        builder.AddContent(441, app.Tools.Count);
        builder.AddContent(442, " ");
        builder.AddMarkupContent(443, "<span class=\"vibe-muted\" style=\"text-transform:none;letter-spacing:0\">— deterministic C# this app can run to call APIs and compute</span>");
        builder.CloseElement();
        builder.AddMarkupContent(444, " ");
        builder.OpenElement(445, "button");
        builder.AddAttribute(446, "class", "vibe-btn vibe-btn--sm vibe-btn--primary");
        builder.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewTool));
        builder.AddMarkupContent(448, "＋ New tool");
        builder.CloseElement();
        builder.CloseElement();

        if (_toolApprovalError is not null)
        {
            builder.OpenElement(449, "div");
            builder.AddAttribute(450, "class", "vibe-alert vibe-alert--error");
            builder.AddContent(451, _toolApprovalError);
            builder.CloseElement();
        }

        // The approval error is rendered before this check, so it still shows if the last tool was
        // removed.
        if (app.Tools.Count == 0)
        {
            builder.AddMarkupContent(452, "<div class=\"vibe-settings-card vibe-muted\">No tools yet. Agents write these as they learn what the app needs — or add one yourself with “New tool”.</div>");
            return;
        }

        foreach (var tool in app.Tools)
        {
            builder.OpenElement(453, "div");
            builder.AddAttribute(454, "class", "vibe-settings-card");
            builder.OpenElement(455, "div");
            builder.AddAttribute(456, "class", "vibe-provider__head");
            builder.OpenElement(457, "div");
            builder.OpenElement(458, "strong");
            builder.OpenElement(459, "code");
            builder.AddContent(460, tool.Name);
            builder.CloseElement();
            builder.CloseElement();
            // Unapproved tools carry a blocking badge, and further down lose the Run button and
            // gain an Approve button instead of Block.
            if (!tool.Approved)
                builder.AddMarkupContent(461, "<span class=\"vibe-pill vibe-field__error\" title=\"Imported from an unverified source — this code never runs until you approve it.\">blocked until approved</span>");
            if (tool.LastRunUtc is { } lastRun)
            {
                var ok = tool.LastRunStatus == "ok";
                builder.OpenElement(462, "span");
                builder.AddAttribute(463, "class", ok ? "vibe-bool--yes" : "vibe-field__error");
                builder.AddAttribute(464, "style", "margin-left:8px");
                builder.AddContent(465, ok ? "✓ ran" : "✗ failed");
                builder.AddContent(466, " ");
                builder.OpenElement(467, "span");
                builder.AddAttribute(468, "class", "vibe-muted");
                builder.AddMarkupContent(469, "· ");
                builder.AddContent(470, lastRun.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(471, " ");

            builder.OpenElement(472, "div");
            builder.AddAttribute(473, "style", "display:flex;gap:8px");
            // Approve and Block call the same method with opposite flags. Both are disabled while
            // any tool action is busy.
            if (!tool.Approved)
            {
                builder.OpenElement(474, "button");
                builder.AddAttribute(475, "class", "vibe-btn vibe-btn--sm vibe-btn--primary");
                builder.AddAttribute(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetToolApprovalAsync(tool, true)));
                builder.AddAttribute(477, "disabled", _toolBusy);
                builder.AddMarkupContent(478, "✓ Approve");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(479, "button");
                builder.AddAttribute(480, "class", "vibe-btn vibe-btn--sm");
                builder.AddAttribute(481, "title", "Block this tool from running (agents and Run included)");
                builder.AddAttribute(482, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetToolApprovalAsync(tool, false)));
                builder.AddAttribute(483, "disabled", _toolBusy);
                builder.AddContent(484, "Block");
                builder.CloseElement();
            }
            builder.OpenElement(485, "button");
            builder.AddAttribute(486, "class", "vibe-btn vibe-btn--sm");
            // View/edit and Run both open the same dialog through EditTool; Run exists only for
            // approved tools.
            builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTool(tool)));
            builder.AddContent(488, "View / edit");
            builder.CloseElement();
            if (tool.Approved)
            {
                builder.OpenElement(489, "button");
                builder.AddAttribute(490, "class", "vibe-btn vibe-btn--sm vibe-btn--primary");
                builder.AddAttribute(491, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunTool(tool)));
                builder.AddMarkupContent(492, "▶ Run");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(493, " ");

            builder.OpenElement(494, "div");
            builder.AddAttribute(495, "class", "vibe-agentcard__desc");
            builder.AddContent(496, tool.Description);
            builder.CloseElement();
            if (tool.Parameters.Count > 0)
            {
                builder.OpenElement(497, "div");
                builder.AddAttribute(498, "class", "vibe-field__help");
                builder.AddMarkupContent(499, " Takes: ");
                // Each parameter prints as its name, a colon and its lowercased type name, with a
                // trailing star when required.
                builder.AddContent(500, string.Join(", ", tool.Parameters.Select(p => p.Name + ": " + p.Type.ToString().ToLower() + (p.Required ? "*" : ""))));
                builder.CloseElement();
            }
            builder.OpenElement(501, "pre");
            builder.AddAttribute(502, "class", "vibe-code");
            builder.AddContent(503, tool.Csharp);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the raw persisted JSON behind a Show/Hide toggle. The toggle only flips _showJson;
    /// the text is the _json cached by the last load.
    /// </summary>
    private void RenderRawDefinition(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(504, "<h2 class=\"vibe-section-h\">Raw definition</h2> ");
        builder.OpenElement(505, "div");
        builder.AddAttribute(506, "class", "vibe-settings-card");
        builder.OpenElement(507, "p");
        builder.AddAttribute(508, "class", "vibe-muted");
        builder.AddMarkupContent(509, " This is exactly what is persisted in the Vibes catalog — the single source of truth the words above produce. ");
        builder.OpenElement(510, "button");
        builder.AddAttribute(511, "class", "vibe-btn vibe-btn--sm");
        builder.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showJson = !_showJson));
        builder.AddContent(513, _showJson ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();
        if (_showJson)
        {
            builder.OpenElement(514, "pre");
            builder.AddAttribute(515, "class", "vibe-code");
            builder.AddContent(516, _json);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the read-only source dialog from the _sourceDialog* fields. It shows the error alert
    /// instead of the code whenever an error message is set.
    /// </summary>
    private void RenderSourceDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(517, "div");
        builder.AddAttribute(518, "class", "vibe-overlay");
        // A click on the backdrop closes the dialog.
        builder.AddAttribute(519, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSourceDialog));
        builder.OpenElement(520, "div");
        builder.AddAttribute(521, "class", "vibe-dialog vibe-dialog--source");
        // Clicks inside the dialog box stop propagating, so they do not reach the backdrop handler
        // and close it.
        builder.AddEventStopPropagationAttribute(522, "onclick", true);

        builder.OpenElement(523, "div");
        builder.AddAttribute(524, "class", "vibe-dialog__head");
        builder.OpenElement(525, "div");
        builder.OpenElement(526, "h2");
        builder.AddContent(527, _sourceDialogTitle);
        builder.CloseElement();
        builder.AddMarkupContent(528, " ");
        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "vibe-source-dialog__meta");
        builder.AddContent(531, _sourceDialogPath);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(532, " ");
        builder.OpenElement(533, "button");
        builder.AddAttribute(534, "class", "vibe-iconbtn");
        builder.AddAttribute(535, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSourceDialog));
        builder.AddMarkupContent(536, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(537, " ");

        builder.OpenElement(538, "div");
        builder.AddAttribute(539, "class", "vibe-dialog__body");
        if (_sourceDialogError is not null)
        {
            builder.OpenElement(540, "div");
            builder.AddAttribute(541, "class", "vibe-alert vibe-alert--error");
            builder.AddContent(542, _sourceDialogError);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(543, "pre");
            builder.AddAttribute(544, "class", "vibe-source-code");
            builder.AddAttribute(545, "tabindex", "0");
            builder.OpenElement(546, "code");
            builder.AddContent(547, _sourceDialogText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(548, " ");

        builder.OpenElement(549, "div");
        builder.AddAttribute(550, "class", "vibe-dialog__foot");
        builder.AddMarkupContent(551, "<span class=\"vibe-muted\">Read-only</span> <span class=\"vibe-spacer\"></span> ");
        builder.OpenElement(552, "button");
        builder.AddAttribute(553, "class", "vibe-btn");
        builder.AddAttribute(554, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSourceDialog));
        builder.AddContent(555, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the tool editor: name, description, parameter rows, code, return note, save
    /// feedback, a test-run panel and the footer buttons. Every input edits the dialog's own
    /// fields, not the stored tool.
    /// </summary>
    private void RenderToolDialog(RenderTreeBuilder builder, VibeAgentTool tool)
    {
        builder.OpenElement(556, "div");
        builder.AddAttribute(557, "class", "vibe-overlay");
        builder.AddAttribute(558, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTool));
        builder.OpenElement(559, "div");
        builder.AddAttribute(560, "class", "vibe-dialog vibe-dialog--wide");
        builder.AddEventStopPropagationAttribute(561, "onclick", true);

        builder.OpenElement(562, "div");
        builder.AddAttribute(563, "class", "vibe-dialog__head");
        builder.OpenElement(564, "h2");
        // A new tool's title ignores tool.Name, since the blank instance from NewTool has no name
        // yet.
        builder.AddContent(565, _toolIsNew ? "New tool" : "Tool: " + tool.Name);
        builder.CloseElement();
        builder.AddMarkupContent(566, " ");
        builder.OpenElement(567, "button");
        builder.AddAttribute(568, "class", "vibe-iconbtn");
        builder.AddAttribute(569, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTool));
        builder.AddMarkupContent(570, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(571, " ");

        builder.OpenElement(572, "div");
        builder.AddAttribute(573, "class", "vibe-dialog__body");
        builder.AddMarkupContent(574, "<label class=\"vibe-field__label\">Name (snake_case)</label> ");
        builder.OpenElement(575, "input");
        builder.AddAttribute(576, "class", "vibe-input");
        builder.AddAttribute(577, "placeholder", "get_weather");
        builder.AddAttribute(578, "value", BindConverter.FormatValue(_toolName));
        builder.AddAttribute(579, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _toolName = value, _toolName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(580, " ");

        builder.AddMarkupContent(581, "<label class=\"vibe-field__label\">Description</label> ");
        builder.OpenElement(582, "input");
        builder.AddAttribute(583, "class", "vibe-input");
        builder.AddAttribute(584, "placeholder", "Fetch the current weather for a city");
        builder.AddAttribute(585, "value", BindConverter.FormatValue(_toolDescription));
        builder.AddAttribute(586, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _toolDescription = value, _toolDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(587, " ");

        builder.AddMarkupContent(588, "<label class=\"vibe-field__label\">Parameters</label>");
        // Each row binds straight to a VibeToolParam in _toolParams. Those are copies made in
        // EditTool, so typing here does not touch the loaded tool until a save.
        foreach (var param in _toolParams)
        {
            builder.OpenElement(589, "div");
            builder.AddAttribute(590, "class", "vibe-internals__paramrow");

            builder.OpenElement(591, "input");
            builder.AddAttribute(592, "class", "vibe-input");
            builder.AddAttribute(593, "style", "flex:2");
            builder.AddAttribute(594, "placeholder", "name");
            builder.AddAttribute(595, "value", BindConverter.FormatValue(param.Name));
            builder.AddAttribute(596, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => param.Name = value, param.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(597, " ");

            builder.OpenElement(598, "select");
            builder.AddAttribute(599, "class", "vibe-input");
            builder.AddAttribute(600, "style", "flex:1");
            builder.AddAttribute(601, "data-sm-native-select");
            // The select binds to the enum through the generic binder. Each option's value
            // attribute is the enum member, and its label is the lowercased member name.
            builder.AddAttribute(602, "value", BindConverter.FormatValue<VibeToolParamType>(param.Type));
            builder.AddAttribute(603, "onchange", EventCallback.Factory.CreateBinder<VibeToolParamType>(this, value => param.Type = value, param.Type));
            builder.SetUpdatesAttributeName("value");
            foreach (var type in Enum.GetValues<VibeToolParamType>())
            {
                builder.OpenElement(604, "option");
                builder.AddAttribute(605, "value", type);
                builder.AddContent(606, type.ToString().ToLower());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(607, " ");

            builder.OpenElement(608, "input");
            builder.AddAttribute(609, "class", "vibe-input");
            builder.AddAttribute(610, "style", "flex:3");
            builder.AddAttribute(611, "placeholder", "description");
            builder.AddAttribute(612, "value", BindConverter.FormatValue(param.Description));
            builder.AddAttribute(613, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => param.Description = value, param.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(614, " ");

            builder.OpenElement(615, "label");
            builder.AddAttribute(616, "class", "vibe-internals__req");
            builder.OpenElement(617, "input");
            builder.AddAttribute(618, "type", "checkbox");
            builder.AddAttribute(619, "checked", BindConverter.FormatValue(param.Required));
            builder.AddAttribute(620, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => param.Required = value, param.Required));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(621, " req");
            builder.CloseElement();
            builder.AddMarkupContent(622, " ");

            builder.OpenElement(623, "button");
            builder.AddAttribute(624, "class", "vibe-iconbtn");
            // Removes the row's own object by reference, so two rows with equal text are still
            // told apart.
            builder.AddAttribute(625, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toolParams.Remove(param)));
            builder.AddMarkupContent(626, "✕");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.OpenElement(627, "button");
        builder.AddAttribute(628, "class", "vibe-btn vibe-btn--sm");
        // A new row starts with the defaults of VibeToolParam. It stays out of saves and test
        // inputs until it has a name.
        builder.AddAttribute(629, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toolParams.Add(new VibeToolParam())));
        builder.AddMarkupContent(630, "＋ parameter");
        builder.CloseElement();
        builder.AddMarkupContent(631, " ");

        builder.AddMarkupContent(632, "<label class=\"vibe-field__label\" style=\"margin-top:12px\">C# code</label> ");
        builder.AddMarkupContent(633, "<p class=\"vibe-field__help\"> Read args from <code>Input[\"name\"]</code>. Call APIs with <code>await Web.Get(url)</code>, <code>await Web.Post(url, body)</code>, or <code>await Web.Send(method, url, body, headers)</code>. End with <code>return …;</code> (string / number / object — it's JSON-serialized). </p> ");
        builder.OpenElement(634, "textarea");
        builder.AddAttribute(635, "class", "vibe-input vibe-internals__codearea");
        builder.AddAttribute(636, "rows", "10");
        builder.AddAttribute(637, "spellcheck", "false");
        builder.AddAttribute(638, "value", BindConverter.FormatValue(_toolCode));
        builder.AddAttribute(639, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _toolCode = value, _toolCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(640, " ");

        builder.AddMarkupContent(641, "<label class=\"vibe-field__label\">Returns (optional note)</label> ");
        builder.OpenElement(642, "input");
        builder.AddAttribute(643, "class", "vibe-input");
        builder.AddAttribute(644, "placeholder", "{ tempC, summary }");
        builder.AddAttribute(645, "value", BindConverter.FormatValue(_toolReturns));
        builder.AddAttribute(646, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _toolReturns = value, _toolReturns));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (_toolSaveError is not null)
        {
            builder.OpenElement(647, "div");
            builder.AddAttribute(648, "class", "vibe-alert vibe-alert--error");
            builder.AddContent(649, _toolSaveError);
            builder.CloseElement();
        }
        if (_toolSaved is not null)
        {
            builder.OpenElement(650, "div");
            builder.AddAttribute(651, "class", "vibe-alert vibe-alert--ok");
            builder.AddContent(652, _toolSaved);
            builder.CloseElement();
        }

        builder.OpenElement(653, "div");
        builder.AddAttribute(654, "class", "vibe-internals__runpanel");
        builder.AddMarkupContent(655, "<div class=\"vibe-section-h\" style=\"margin:0 0 8px\">Test run</div>");
        // The test panel shows its no-parameter note only when the list is empty. If rows exist
        // but none has a name, no inputs and no note appear.
        if (_toolParams.Count == 0)
        {
            builder.AddMarkupContent(656, "<p class=\"vibe-muted\">No declared parameters — run it as-is.</p>");
        }
        else
        {
            // Unnamed rows are skipped because their values are keyed by name in _args.
            foreach (var param in _toolParams.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
            {
                builder.OpenElement(657, "div");
                builder.AddAttribute(658, "class", "vibe-field");
                builder.OpenElement(659, "label");
                builder.AddAttribute(660, "class", "vibe-field__label");
                builder.AddContent(661, param.Name);
                if (param.Required)
                    builder.AddMarkupContent(662, "<span class=\"vibe-field__req\">*</span>");
                builder.OpenElement(663, "span");
                builder.AddAttribute(664, "class", "vibe-muted");
                builder.AddContent(665, "(");
                builder.AddContent(666, param.Type.ToString().ToLower());
                builder.AddContent(667, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(668, " ");
                builder.OpenElement(669, "input");
                builder.AddAttribute(670, "class", "vibe-input");
                // The value comes from _args via GetArg; a missing key gives null, which Blazor
                // leaves out as an attribute.
                builder.AddAttribute(671, "value", GetArg(param.Name));
                // Uses oninput instead of a change binder, so _args is updated on every keystroke
                // and the latest text is used if Run is clicked without leaving the field.
                builder.AddAttribute(672, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetArg(param.Name, e.Value?.ToString())));
                builder.AddAttribute(673, "placeholder", param.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.OpenElement(674, "button");
        builder.AddAttribute(675, "class", "vibe-btn vibe-btn--primary");
        // Run first saves the on-screen code through SaveCurrentToolAsync, then calls the tool. A
        // compile error therefore shows in the save error alert, not in the output block.
        builder.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunCurrentToolAsync));
        builder.AddAttribute(677, "disabled", _toolBusy);
        if (_toolBusy)
            builder.AddMarkupContent(678, "<span class=\"vibe-spinner\"></span>");
        builder.OpenElement(679, "span");
        builder.AddContent(680, _toolBusy ? "Running…" : "▶ Run with these args");
        builder.CloseElement();
        builder.CloseElement();
        if (_toolOutput is not null)
        {
            builder.OpenElement(681, "div");
            builder.AddAttribute(682, "class", "vibe-field__label");
            builder.AddAttribute(683, "style", "margin-top:10px");
            builder.AddContent(684, "Output (");
            builder.AddContent(685, _toolRunOk ? "ok" : "error");
            builder.AddContent(686, ")");
            builder.CloseElement();
            builder.AddMarkupContent(687, " ");
            builder.OpenElement(688, "pre");
            builder.AddAttribute(689, "class", "vibe-code");
            builder.AddContent(690, _toolOutput);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(691, " ");

        builder.OpenElement(692, "div");
        builder.AddAttribute(693, "class", "vibe-dialog__foot");
        // Delete is offered only for an existing tool; DeleteCurrentToolAsync also returns early
        // for new ones.
        if (!_toolIsNew)
        {
            builder.OpenElement(694, "button");
            builder.AddAttribute(695, "class", "vibe-btn vibe-btn--danger-ghost");
            builder.AddAttribute(696, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCurrentToolAsync));
            builder.AddAttribute(697, "disabled", _toolBusy);
            builder.AddContent(698, "Delete");
            builder.CloseElement();
        }
        builder.AddMarkupContent(699, "<span class=\"vibe-spacer\"></span> ");
        builder.OpenElement(700, "button");
        builder.AddAttribute(701, "class", "vibe-btn");
        builder.AddAttribute(702, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTool));
        builder.AddContent(703, "Close");
        builder.CloseElement();
        builder.AddMarkupContent(704, " ");
        builder.OpenElement(705, "button");
        builder.AddAttribute(706, "class", "vibe-btn vibe-btn--primary");
        // The explicit Func<Task> lets the Task<bool> method serve as a click handler; the bool it
        // returns is ignored here.
        builder.AddAttribute(707, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SaveCurrentToolAsync)));
        // Saving needs both a name and code. The same rule is checked again at the start of
        // SaveCurrentToolAsync.
        builder.AddAttribute(708, "disabled", _toolBusy || string.IsNullOrWhiteSpace(_toolName) || string.IsNullOrWhiteSpace(_toolCode));
        builder.AddContent(709, _toolIsNew ? "Create tool" : "Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads the app whenever the slug differs from the last one loaded, including the first time,
    /// when _loadedSlug is null.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Blazor calls this on every parameter set. This guard keeps parent re-renders with the
        // same slug from reloading the app and losing dialog state.
        if (_loadedSlug == Slug)
            return;
        // The slug is recorded before the await, so a second parameter pass during the load does
        // not start a duplicate load.
        _loadedSlug = Slug;
        await LoadAsync();
    }

    /// <summary>
    /// Fetches the app by slug and, when found, refreshes the record count, the indented JSON
    /// snapshot and, once per slug, the CRM share fields. It always drops the loading flag and
    /// requests a render at the end.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _app = await Vibes.GetAppBySlugAsync(Slug);
            if (_app is not null)
            {
                // Count and JSON are only refreshed when the app exists, so a not-found result
                // keeps the previous values. The page does not show them in that case.
                _recordCount = await Vibes.CountRecordsAsync(_app);
                _json = JsonSerializer.Serialize(_app, JsonOpts);
                // Reading the CRM fields only on the first load of a slug keeps the user's unsaved
                // URL and token across the reloads that edits and tool changes trigger.
                if (_crmLoadedSlug != Slug)
                {
                    _crmLoadedSlug = Slug;
                    await LoadCrmShareSettingsAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged. _app keeps whatever it held before, so a failed first load
            // renders as not found.
            MauiProgram.LogToFile($"AppInternals load failed: {ex.Message}");
        }
        finally
        {
            _loading = false;
            // Forces a render once the loading flag is cleared. This matters for loads started
            // from a handler, whose own automatic render may have happened before loading
            // finished.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends the trimmed prompt to the app service. On success it stores the message as the banner,
    /// clears the prompt, announces the change and reloads. On failure it shows the service
    /// message, or a fixed retry hint when the call throws.
    /// </summary>
    private async Task ApplyEditAsync()
    {
        // Repeats the button's disabled rules, so a stale click or a double click cannot start a
        // second edit.
        if (_app is null || _editing || string.IsNullOrWhiteSpace(_editPrompt))
            return;

        _editing = true;
        _editNote = null;
        try
        {
            // Only the trimmed text is sent. Surrounding spaces or newlines in the textarea never
            // reach the service.
            var result = await Vibes.EditAppAsync(_app.Id, _editPrompt.Trim());
            _editOk = result.Success;
            _editNote = result.Message;
            if (result.Success)
            {
                _savedBanner = result.Message;
                _editPrompt = string.Empty;
                UiState.NotifyAppsChanged();
                await LoadAsync(); // refresh the JSON peek + field tables
            }
        }
        catch (Exception ex)
        {
            _editOk = false;
            // The user sees a generic hint while the full exception, stack included, goes to the
            // log file.
            _editNote = "Couldn't apply that change. Try rephrasing.";
            MauiProgram.LogToFile($"AppInternals edit failed: {ex}");
        }
        finally
        {
            // The editing flag is cleared on every path, so the Apply button becomes usable again
            // even after an exception.
            _editing = false;
        }
    }

    /// <summary>
    /// Opens the source dialog on the cached _json with no file access, so it always succeeds. A
    /// missing app name falls back to a generic label in the path line.
    /// </summary>
    private void OpenGeneratedDefinitionSource()
    {
        _sourceDialogOpen = true;
        _sourceDialogTitle = "Generated app definition";
        _sourceDialogPath = (_app?.Name ?? "Vibe app") + " · persisted JSON";
        _sourceDialogText = _json;
        _sourceDialogError = null;
    }

    /// <summary>
    /// Opens the dialog at once with the file name as title and the relative path as subtitle. It
    /// then resolves and reads the file, and replaces the subtitle with the full path only when the
    /// read succeeds.
    /// </summary>
    private async Task OpenRuntimeSourceAsync(string source)
    {
        _sourceDialogOpen = true;
        _sourceDialogTitle = Path.GetFileName(source);
        _sourceDialogPath = source;
        // Text and error are cleared first, so content from a previously opened file never shows
        // while this one loads.
        _sourceDialogText = string.Empty;
        _sourceDialogError = null;

        try
        {
            // A null result means no search root, or any of its parents, contains the relative
            // path.
            var resolved = ResolveRuntimeSourcePath(source);
            if (resolved is null)
            {
                _sourceDialogError = "That source file was not found on this machine. This usually means Vibes is running from an installed build rather than a local checkout.";
                return;
            }

            var info = new FileInfo(resolved);
            // Files over one million bytes by FileInfo.Length are refused before reading, so a
            // large file is never loaded into the dialog.
            const long maxSourceBytes = 1_000_000;
            if (info.Length > maxSourceBytes)
            {
                _sourceDialogError = "That source file is too large to show here.";
                return;
            }

            _sourceDialogPath = resolved;
            _sourceDialogText = await File.ReadAllTextAsync(resolved);
        }
        catch (Exception ex)
        {
            // Read errors show a fixed message, and only the exception message is logged.
            _sourceDialogError = "Couldn't read that source file.";
            MauiProgram.LogToFile($"AppInternals source view failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Closing clears text and error but keeps title and path; the next Open* call overwrites them
    /// anyway.
    /// </summary>
    private void CloseSourceDialog()
    {
        _sourceDialogOpen = false;
        _sourceDialogText = string.Empty;
        _sourceDialogError = null;
    }

    /// <summary>
    /// Turns a repository-relative path into an existing full path. It accepts a rooted path that
    /// exists, else tries the path under each search root and each of that root's parents in turn,
    /// and returns the first file found.
    /// </summary>
    private static string? ResolveRuntimeSourcePath(string source)
    {
        // Blank input returns null before any file system call.
        if (string.IsNullOrWhiteSpace(source))
            return null;

        // Both slash styles become the platform separator, so the forward-slash paths in
        // RuntimeSourceFiles work on Windows and on Unix-like systems.
        var normalized = source.Replace('/', Path.DirectorySeparatorChar)
                               .Replace('\\', Path.DirectorySeparatorChar);
        // A rooted path is used only when the file exists there; otherwise it falls through to the
        // root search.
        if (Path.IsPathRooted(normalized) && File.Exists(normalized))
            return Path.GetFullPath(normalized);

        foreach (var root in RuntimeSourceSearchRoots())
        {
            var current = new DirectoryInfo(root);
            // Depth 0 is the root itself, so at most 14 directories are tried per root, and the
            // walk ends early at the top of the drive when Parent is null. For example, from
            // /a/b/bin it tries /a/b/bin/X, then /a/b/X, then /a/X, then /X.
            for (var depth = 0; current is not null && depth < 14; depth++, current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, normalized);
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Yields, in order, the path from the SWARMMARSHAL_REPO_ROOT environment variable when it is
    /// set and non-blank, then the working directory, then the application base directory. The
    /// first root that contains the file wins.
    /// </summary>
    private static IEnumerable<string> RuntimeSourceSearchRoots()
    {
        var configuredRoot = Environment.GetEnvironmentVariable("SWARMMARSHAL_REPO_ROOT");
        if (!string.IsNullOrWhiteSpace(configuredRoot))
            yield return configuredRoot;

        yield return Environment.CurrentDirectory;
        yield return AppContext.BaseDirectory;
    }

    /// <summary>Builds a portable .vibe package and writes it to disk via the platform file-save dialog.</summary>
    private async Task SaveVibeFileAsync()
    {
        // Returns quietly without an app or while another package action runs.
        if (_app is null || _pkgBusy)
            return;
        _pkgBusy = true;
        _pkgNote = null;
        try
        {
            // Export, serialization and saving run in sequence, and any throw among them is
            // reported with one fixed note.
            var package = await Vibes.ExportPackageAsync(_app.Id, _pkgIncludeRecords);
            var json = VibePackager.ToJson(package);
            // The saver receives the JSON and the slug, and its Ok and Message become the note
            // shown beside the buttons.
            var result = await FileSaver.SaveAsync(json, _app.Slug);
            _pkgOk = result.Ok;
            _pkgNote = result.Message;
        }
        catch (Exception ex)
        {
            _pkgOk = false;
            _pkgNote = "Couldn't save the .vibe file.";
            MauiProgram.LogToFile($"AppInternals .vibe save failed: {ex}");
        }
        finally
        {
            // Cleared in finally, so a cancelled or failed save re-enables both package buttons.
            _pkgBusy = false;
        }
    }

    /// <summary>
    /// Builds the package JSON, keeps it in _pkgJson so the textarea appears, and then tries to
    /// copy it. The note therefore comes from CopyExportAsync unless export itself throws.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_app is null || _pkgBusy)
            return;
        _pkgBusy = true;
        _pkgNote = null;
        try
        {
            var package = await Vibes.ExportPackageAsync(_app.Id, _pkgIncludeRecords);
            // _pkgJson is set before the copy attempt, so the text stays visible even when the
            // clipboard fails.
            _pkgJson = VibePackager.ToJson(package);
            await CopyExportAsync();
        }
        catch (Exception ex)
        {
            _pkgOk = false;
            _pkgNote = "Couldn't export this app.";
            MauiProgram.LogToFile($"AppInternals export failed: {ex}");
        }
        finally
        {
            _pkgBusy = false;
        }
    }

    /// <summary>
    /// Copies the exported text to the platform clipboard. It is also bound to the copy button,
    /// where it does nothing if no export has happened yet.
    /// </summary>
    private async Task CopyExportAsync()
    {
        if (string.IsNullOrEmpty(_pkgJson))
            return;
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(_pkgJson);
            _pkgOk = true;
            _pkgNote = "Copied to clipboard.";
        }
        catch (Exception ex)
        {
            // On clipboard failure the note still uses the ok style, with an instruction to select
            // the text in the readonly textarea instead.
            _pkgOk = true;
            _pkgNote = "Ready — select the text to copy.";
            MauiProgram.LogToFile("AppInternals clipboard copy failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads clipboard text into the import box, replacing it only when the clipboard holds
    /// non-whitespace text. Failures are only logged, and the box keeps its content.
    /// </summary>
    private async Task PasteImportAsync()
    {
        try
        {
            var text = await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync();
            if (!string.IsNullOrWhiteSpace(text))
                _importJson = text;
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile("AppInternals clipboard paste failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills the CRM inputs from storage. Values saved by this page come first, then the shared CRM
    /// connection's base URL and API key as fallbacks for whichever value is still blank.
    /// </summary>
    private async Task LoadCrmShareSettingsAsync()
    {
        // The URL comes from plain preferences with an empty default, so a first visit starts with
        // a blank field.
        _crmUrl = Microsoft.Maui.Storage.Preferences.Default.Get(CrmUrlPref, string.Empty);
        try
        {
            // A missing key returns null, which becomes an empty string. A secure storage
            // exception leaves the token unchanged and only logs.
            _crmToken = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(CrmTokenKey) ?? string.Empty;
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile("AppInternals secure-token load failed: " + ex.Message);
        }

        // The fallback is read only when the page's own value is blank, so a URL the user pushed
        // to before always wins.
        if (string.IsNullOrWhiteSpace(_crmUrl))
            _crmUrl = Microsoft.Maui.Storage.Preferences.Default.Get(VibesCrmConnection.BaseUrlKey, string.Empty);

        // Tried only when the page's own token is missing. It uses the same secure storage and
        // logs on failure.
        if (string.IsNullOrWhiteSpace(_crmToken))
        {
            try
            {
                _crmToken = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(VibesCrmConnection.ApiKeyKey) ?? string.Empty;
            }
            catch (Exception ex)
            {
                MauiProgram.LogToFile("AppInternals shared CRM key load failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Exports a package, saves the URL and token for next time, then pushes with a new HttpClient
    /// that has a 30-second timeout. The result turns into a success sentence or the client's error
    /// text.
    /// </summary>
    private async Task ShareToCrmAsync()
    {
        if (_app is null || _crmBusy)
            return;
        _crmBusy = true;
        _crmNote = null;
        try
        {
            // The package honours the same include-data checkbox as the file export.
            var package = await Vibes.ExportPackageAsync(_app.Id, _pkgIncludeRecords);

            // Saved before the push, so the trimmed values are remembered even when the push
            // fails. A failure to save the token is only logged and does not stop the push.
            Microsoft.Maui.Storage.Preferences.Default.Set(CrmUrlPref, _crmUrl.Trim());
            try { await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(CrmTokenKey, _crmToken.Trim()); }
            catch (Exception ex) { MauiProgram.LogToFile("AppInternals secure-token save failed: " + ex.Message); }

            // The client is created per push and disposed by the using declaration when the method
            // returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var client = new CrmVibeShareClient(http);
            var result = await client.PushAsync(_crmUrl, _crmToken, package, _pkgIncludeRecords);
            _crmOk = result.Ok;
            // On success the CRM's returned name is preferred and the local name is the fallback.
            // On failure the client's error text is shown as is.
            _crmNote = result.Ok
                ? $"Shared “{result.Name ?? _app.Name}” to your CRM — your team can open it under Vibe Apps."
                : result.Error;
        }
        catch (Exception ex)
        {
            _crmOk = false;
            _crmNote = "Couldn't share to your CRM.";
            MauiProgram.LogToFile($"AppInternals CRM share failed: {ex}");
        }
        finally
        {
            _crmBusy = false;
        }
    }

    /// <summary>
    /// Puts the pasted text into the staging service, labelled as a paste, and moves to the import
    /// page, which does the review and install.
    /// </summary>
    private void ReviewImport()
    {
        if (string.IsNullOrWhiteSpace(_importJson))
            return;
        ImportStaging.Stage(new StagedVibeImport(_importJson, "paste", "pasted JSON"));
        Nav.NavigateTo("/import");
    }

    // Tools
    private string ToolName(string id) => _app?.Tools.FirstOrDefault(t => t.Id == id)?.Name ?? id;

    /// <summary>
    /// Sends the approve or block request by tool name and always reloads afterwards, so the cards
    /// show the stored state. A false result or an exception sets the page-level approval error.
    /// </summary>
    private async Task SetToolApprovalAsync(VibeAgentTool tool, bool approved)
    {
        // Approval shares _toolBusy with the dialog actions, so it cannot overlap a save, run or
        // delete.
        if (_app is null || _toolBusy)
            return;
        _toolBusy = true;
        _toolApprovalError = null;
        try
        {
            if (!await Vibes.SetToolApprovalAsync(_app.Id, tool.Name, approved))
            {
                // A false return becomes a message saying the app or tool may have changed
                // elsewhere; the reload that follows shows the current state.
                _toolApprovalError = "Couldn't update " + tool.Name + " — the app or tool may have been changed elsewhere. Reloading.";
            }
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile("Tool approval change failed: " + ex.Message);
            _toolApprovalError = $"Couldn't {(approved ? "approve" : "block")} {tool.Name}: {ex.Message}";
        }
        finally
        {
            _toolBusy = false;
        }
    }

    /// <summary>
    /// Summarizes a field for the Options / detail column. References win, then computed fields,
    /// then workflows, then plain options, with a dash when none applies.
    /// </summary>
    private static string FieldDetail(VibeAppDefinition app, VibeField f)
    {
        if (f.Type == VibeFieldType.Reference)
        {
            var target = app.Entity(f.ReferenceEntityId);
            // The target name is plural for multi-references. For example, a multi reference to an
            // entity whose plural is Tags reads "→ Tags (many)".
            var targetName = f.ReferenceMulti ? target.EntityNamePlural : target.EntityName;
            return "→ " + targetName + (f.ReferenceMulti ? " (many)" : "");
        }
        if (f.IsComputed && f.Compute is { } c)
        {
            if (c.Kind == VibeComputeKind.Rollup)
            {
                var src = app.Entity(c.RollupEntityId);
                // Count needs no value field, so it is left out. Count over Orders reads "rollup:
                // Count over Orders", and Sum with value field Amount reads "rollup: Sum of Amount
                // over Orders".
                var agg = c.RollupAggregate == VibeAggregate.Count ? "" : " of " + c.RollupValueField;
                return $"rollup: {c.RollupAggregate}{agg} over {src.EntityNamePlural}";
            }
            // A computed field with a formula shows it after an equals sign; one without a
            // formula, or that is not a rollup, just reads computed.
            return !string.IsNullOrWhiteSpace(c.Expression) ? "= " + c.Expression : "computed";
        }
        if (f.IsWorkflow && f.Workflow is { } wf)
            return "states: " + string.Join(" → ", wf.States.Select(s => s.Name));
        return f.Options.Count > 0 ? string.Join(", ", f.Options) : "—";
    }

    /// <summary>
    /// Joins every filter of a view with AND, mapping each operator to a symbol or a short phrase.
    /// </summary>
    private static string DescribeViewFilters(VibeView view) =>
        string.Join(" AND ", view.Filters.Select(f =>
        {
            // Equals, and any operator not listed, falls to the default equals sign.
            var op = f.Op switch
            {
                VibeFilterOp.NotEquals => "≠",
                VibeFilterOp.Contains => "contains",
                VibeFilterOp.GreaterThan => ">",
                VibeFilterOp.LessThan => "<",
                VibeFilterOp.GreaterOrEqual => "≥",
                VibeFilterOp.LessOrEqual => "≤",
                VibeFilterOp.IsTrue => "is true",
                VibeFilterOp.IsFalse => "is false",
                VibeFilterOp.IsEmpty => "is empty",
                VibeFilterOp.IsNotEmpty => "is not empty",
                _ => "=",
            };
            // The value is appended only when non-blank, so unary operators read naturally: Status
            // NotEquals Done with Priority IsNotEmpty gives "Status ≠ Done AND Priority is not
            // empty".
            return !string.IsNullOrWhiteSpace(f.Value) ? $"{f.Field} {op} {f.Value}" : f.Field + " " + op;
        }));

    /// <summary>
    /// Labels an agent's trigger. Scheduled times are joined with an ampersand, for example
    /// "Scheduled 08:00 &amp; 18:00". A null schedule leaves just the word and a trailing space.
    /// The page-open event reads On open, and any other event is named after On.
    /// </summary>
    private static string LoopLabel(VibeAgent a) => a.LoopType switch
    {
        VibeAgentLoopType.Manual => "On demand",
        VibeAgentLoopType.Auto => "Auto",
        VibeAgentLoopType.Scheduled => "Scheduled " + string.Join(" & ", a.Schedule?.TimesOfDay ?? new()),
        VibeAgentLoopType.Event => a.EventName == "page-open" ? "On open" : "On " + a.EventName,
        _ => a.LoopType.ToString(),
    };

    /// <summary>
    /// Same pattern order as EditPlaceholder. Apps with no special kind flag, and a null app, are
    /// labelled as record apps.
    /// </summary>
    private string AppTypeLabel => _app switch
    {
        { IsArcadeGame: true } => "Playable arcade game",
        { IsAppLauncher: true } => "Installed-app launcher",
        { IsCalendarWeather: true } => "Calendar weather app",
        { IsSystemTroubleshooter: true } => "System troubleshooter",
        _ => "Record app",
    };

    /// <summary>
    /// Builds the Surface row for launcher, weather and troubleshooter apps from their settings
    /// objects. A flag set without its settings object falls to the generic text.
    /// </summary>
    private string UtilitySummary =>
        _app is { IsAppLauncher: true, Launcher: { } launcher }
            ? $"{launcher.Title} · launch {(launcher.AllowLaunch ? "enabled" : "disabled")}"
            : _app is { IsCalendarWeather: true, CalendarWeather: { } weather }
                ? $"{weather.Title} · {weather.Days} day lookahead from {weather.CalendarSource}"
                  + (weather.IncludeDaysWithoutEvents && !string.IsNullOrWhiteSpace(weather.DefaultLocation) ? " · open days use " + weather.DefaultLocation : "")
                  + (weather.ShowHourly ? " · hourly" : "")
                  + (weather.ShowHourlyGraphics
                      ? " · " + (string.Equals(weather.WeatherGraphicStyle, "colorful", StringComparison.OrdinalIgnoreCase)
                          ? "colorful "
                          : "") + "hourly graphics"
                      : "")
            : _app is { IsSystemTroubleshooter: true, SystemTroubleshooter: { } troubleshooter }
                ? $"{troubleshooter.Title} · read-only diagnostics" +
                  (troubleshooter.AllowScreenshots ? " · screenshots" : "") +
                  (troubleshooter.AllowProcessInspection ? " · processes" : "") +
                  (troubleshooter.AllowNetworkInspection ? " · network" : "")
            : "Host-powered utility app";

    /// <summary>
    /// Kind-specific text for the empty agents card, matched in the same order as AppTypeLabel.
    /// </summary>
    private string NoAgentsMessage =>
        _app switch
        {
            { IsArcadeGame: true } => "No agents. This game runs locally in the canvas.",
            { IsAppLauncher: true } => "No agents. This launcher reads local app shortcuts directly from the device.",
            { IsCalendarWeather: true } => "No agents. This app reads SwarmMarshal calendar data and weather on refresh.",
            { IsSystemTroubleshooter: true } => "No agents. This troubleshooter reads local diagnostics on demand and suggests fixes without changing OS settings.",
            _ => "No agents. This app just stores and shows records.",
        };

    /// <summary>
    /// Builds the Game row from the arcade settings. A missing game object shows a dash.
    /// </summary>
    private string GameSummary
    {
        get
        {
            var game = _app?.Game;
            if (game is null)
                return "—";
            var height = game.Map.Count;
            // Height is the number of map rows and width the longest row, so rows of lengths 19,
            // 21 and 20 read as "21x3 maze". An empty map gives 0x0 and avoids calling Max on an
            // empty sequence.
            var width = height == 0 ? 0 : game.Map.Max(r => r.Length);
            // Speed and aggression print with one decimal place, so a speed of 2 shows as 2.0.
            return $"{game.Title} · {game.Lives} lives · {width}x{height} maze · enemy speed {game.EnemySpeed:0.0} · aggression {game.EnemyAggression:0.0}" +
                   (game.EnemiesRoamWholeMaze ? " · whole-maze roaming" : "") +
                   (GameMazeChangesOnRestart ? " · randomized restarts" : "");
        }
    }

    /// <summary>
    /// Hands seven candidate setting keys to VibeFunctionSettings.GetString and tests whatever
    /// string comes back with SettingLooksEnabled; which key wins is decided by that helper.
    /// </summary>
    private bool GameMazeChangesOnRestart =>
        SettingLooksEnabled(VibeFunctionSettings.GetString(_app,
            "game.maze_restart_mode",
            "game.map_restart_mode",
            "game.map_randomization",
            "game.maze_randomization",
            "game.maze_changes_on_restart",
            "game.map_changes_on_restart",
            "game.restart_map_variation"));

    /// <summary>
    /// Reads a free-form setting as a yes or no. Common true words and 1 must match whole, ignoring
    /// case, while words like random, shuffle or generate count anywhere in the text. For example,
    /// shuffle each round is true and off is false; null or blank is false.
    /// </summary>
    private static bool SettingLooksEnabled(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Contains("random", StringComparison.OrdinalIgnoreCase)
            || value.Contains("vary", StringComparison.OrdinalIgnoreCase)
            || value.Contains("change", StringComparison.OrdinalIgnoreCase)
            || value.Contains("new", StringComparison.OrdinalIgnoreCase)
            || value.Contains("shuffle", StringComparison.OrdinalIgnoreCase)
            || value.Contains("generate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explains, per kind, where the runtime behaviour comes from. Flag order here puts calendar
    /// weather before launcher, unlike the other switches.
    /// </summary>
    private string RuntimeSourceSummary =>
        _app switch
        {
            { IsArcadeGame: true } => "This app does not emit a separate C# file. Its generated JSON settings drive the shared canvas game runtime below; agent-authored C# tools appear in the Tools section when present.",
            { IsCalendarWeather: true } => "This app does not emit a separate C# file. Its generated JSON settings drive the shared calendar/weather runtime below; agent-authored C# tools appear in the Tools section when present.",
            { IsAppLauncher: true } => "This app does not emit a separate C# file. Its generated JSON settings drive the shared installed-app launcher runtime below; agent-authored C# tools appear in the Tools section when present.",
            { IsSystemTroubleshooter: true } => "This app does not emit a separate C# file. Its generated JSON settings drive the shared system troubleshooting runtime below; agent-authored C# tools appear in the Tools section when present.",
            _ => "Record apps persist a generated definition and SQLite schema. Separate C# appears only when an agent or user creates a deterministic tool.",
        };

    /// <summary>
    /// Three repository-relative paths per kind, shown in the runtime-source list and resolved on
    /// demand by ResolveRuntimeSourcePath. Record apps, and a null app, get the definition, store
    /// and view files.
    /// </summary>
    private IReadOnlyList<string> RuntimeSourceFiles =>
        _app switch
        {
            { IsArcadeGame: true } => new[]
            {
                "Vibes/Vibes.App/Components/Shared/VibeArcadeGame.razor",
                "Vibes/Vibes.App/wwwroot/js/vibes-arcade.js",
                "SydeTor/SydeTor.Vibes/Models/VibeAppKind.cs",
            },
            { IsCalendarWeather: true } => new[]
            {
                "Vibes/Vibes.App/Components/Shared/CalendarWeatherApp.razor",
                "Vibes/Vibes.App/Services/CalendarWeatherProvider.cs",
                "SydeTor/SydeTor.Vibes/Models/VibeAppKind.cs",
            },
            { IsAppLauncher: true } => new[]
            {
                "Vibes/Vibes.App/Components/Shared/InstalledAppsLauncher.razor",
                "Vibes/Vibes.App/Services/InstalledAppCatalog.cs",
                "SydeTor/SydeTor.Vibes/Models/VibeAppKind.cs",
            },
            { IsSystemTroubleshooter: true } => new[]
            {
                "Vibes/Vibes.App/Components/Shared/SystemTroubleshooterApp.razor",
                "Vibes/Vibes.App/Services/SystemTroubleshooterService.cs",
                "SydeTor/SydeTor.Vibes/Models/VibeAppKind.cs",
            },
            _ => new[]
            {
                "SydeTor/SydeTor.Vibes/Models/VibeAppDefinition.cs",
                "SydeTor/SydeTor.Vibes/SqliteVibeStore.cs",
                "Vibes/Vibes.App/Components/Pages/AppView.razor",
            },
        };

    /// <summary>
    /// Builds a new host over the current app for each save, run or delete. The null-forgiving
    /// operator relies on every caller having checked _app first.
    /// </summary>
    private VibeDynamicToolHost ToolHost() => new(_app!, Store, Http);

    /// <summary>
    /// Clears parameters, test args, output and save messages before opening a tool, so nothing
    /// from the previously opened tool carries over. Text fields are set by the callers.
    /// </summary>
    private void ResetToolDialog()
    {
        _toolParams.Clear();
        _args.Clear();
        _toolOutput = _toolSaveError = _toolSaved = null;
        _toolRunOk = false;
    }

    /// <summary>
    /// Opens the dialog for a new tool. A blank VibeAgentTool makes _tool non-null, which is what
    /// shows the dialog, and the code box is seeded with StarterCode.
    /// </summary>
    private void NewTool()
    {
        ResetToolDialog();
        _toolIsNew = true;
        _tool = new VibeAgentTool();
        _toolName = "";
        _toolDescription = "";
        _toolCode = StarterCode;
        _toolReturns = "";
    }

    /// <summary>
    /// Opens the dialog on a stored tool, copying its text and parameters into dialog state and
    /// filling test inputs from its saved sample args.
    /// </summary>
    private void EditTool(VibeAgentTool t)
    {
        ResetToolDialog();
        _toolIsNew = false;
        _tool = t;
        _toolName = t.Name;
        _toolDescription = t.Description;
        _toolCode = t.Csharp;
        _toolReturns = t.Returns ?? "";
        // Each parameter is copied into a new object, so edits in the dialog leave the loaded
        // tool's list unchanged until a save reloads the app.
        foreach (var p in t.Parameters)
            _toolParams.Add(new VibeToolParam { Name = p.Name, Description = p.Description, Type = p.Type, Required = p.Required });
        PrefillArgs(t.SampleInputJson);
    }

    /// <summary>
    /// Run opens the same editor as View/edit; running happens from the test panel's button.
    /// </summary>
    private void RunTool(VibeAgentTool t) => EditTool(t);

    /// <summary>
    /// Clearing _tool is all it takes to close; the dialog fields stay until the next
    /// ResetToolDialog.
    /// </summary>
    private void CloseTool() => _tool = null;

    /// <summary>
    /// A missing name reads as null rather than throwing, so inputs for new parameters start empty.
    /// </summary>
    private string? GetArg(string name) => _args.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// Adds or overwrites by name, so renaming a parameter leaves its old entry in _args unused.
    /// </summary>
    private void SetArg(string name, string? value) => _args[name] = value;

    /// <summary>Seeds the test-run panel's inputs from the tool's sample args.</summary>
    private void PrefillArgs(string? sampleJson)
    {
        // Blank samples are skipped before parsing. A root that is not an object is ignored.
        if (string.IsNullOrWhiteSpace(sampleJson))
            return;
        try
        {
            using var doc = JsonDocument.Parse(sampleJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return;
            // String values are unwrapped and other kinds keep their JSON text. For example,
            // {"city":"Oslo","days":3} gives city = Oslo and days = 3.
            foreach (var prop in doc.RootElement.EnumerateObject())
                _args[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()
                    : prop.Value.ToString();
        }
        catch { /* non-JSON sample — ignore */ }
    }

    /// <summary>Builds a flat args JSON object from the current Test-run panel values, keyed by declared param name.</summary>
    private string? CurrentSampleJson()
    {
        // Only named parameters are included, in dialog order. With none, null is returned, so the
        // tool is saved without sample args.
        var names = _toolParams.Where(p => !string.IsNullOrWhiteSpace(p.Name)).Select(p => p.Name).ToList();
        if (names.Count == 0)
            return null;
        // Missing values become empty strings. For example, with parameters city and units and
        // only Oslo typed, the result is {"city":"Oslo","units":""}. Two rows with the same name
        // make ToDictionary throw, which the save reports through its catch.
        var obj = names.ToDictionary(n => n, n => (object)(GetArg(n) ?? ""));
        return JsonSerializer.Serialize(obj);
    }

    /// <summary>
    /// Compiles and stores the dialog's tool through the host and reports the outcome for
    /// RunCurrentToolAsync. False covers the guard, a compile error and an exception alike.
    /// </summary>
    private async Task<bool> SaveCurrentToolAsync()
    {
        // Same rules as the Save button, repeated because Run calls this method directly.
        if (_app is null || _toolBusy || string.IsNullOrWhiteSpace(_toolName) || string.IsNullOrWhiteSpace(_toolCode))
            return false;
        _toolBusy = true;
        _toolSaveError = _toolSaved = null;
        try
        {
            var host = ToolHost();
            // Unnamed parameter rows are dropped here, so an empty row never reaches the stored
            // definition.
            var parameters = _toolParams.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
            // Name and description are trimmed but the code is sent as typed. A blank return note
            // is stored as null.
            var result = await host.DefineAsync(_toolName.Trim(), _toolDescription.Trim(), _toolCode, parameters,
                string.IsNullOrWhiteSpace(_toolReturns) ? null : _toolReturns.Trim(),
                CurrentSampleJson());
            if (!result.Ok)
            {
                // A failed compile shows the host's error under a fixed heading, and the dialog
                // keeps its state so the user can fix the code.
                _toolSaveError = "Didn't compile:\n" + result.Error;
                return false;
            }
            // After the first successful save a new tool counts as existing, so Delete appears and
            // further saves update it. The name shown becomes the one the host returned.
            _toolIsNew = false;
            _toolName = result.Name;
            _toolSaved = "Saved “" + result.Name + "”.";
            // The reload swaps in the stored copy of the tool by the returned name, so the dialog
            // follows the saved version.
            await ReloadAfterToolChangeAsync(keepOpenToolName: result.Name);
            return true;
        }
        catch (Exception ex)
        {
            _toolSaveError = "Couldn't save: " + ex.Message;
            MauiProgram.LogToFile("Tool save failed: " + ex);
            return false;
        }
        finally
        {
            _toolBusy = false;
        }
    }

    private async Task RunCurrentToolAsync()
    {
        if (_app is null || _toolBusy)
            return;
        // Always save first so the code actually being run is the code on screen.
        if (!await SaveCurrentToolAsync())
            return;
        // The busy flag is set again here because SaveCurrentToolAsync cleared it in its own
        // finally.
        _toolBusy = true;
        _toolOutput = null;
        try
        {
            var host = ToolHost();
            // Arguments are passed by declared name as strings or null; no conversion to the
            // declared type happens here.
            var parameters = _toolParams.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToDictionary(p => p.Name, p => (object?)GetArg(p.Name));
            var result = await host.CallAsync(_toolName.Trim(), parameters);
            _toolRunOk = result.Ok;
            // Successful results are pretty-printed when they are JSON, and failures are prefixed
            // with Error, as in the exception path below.
            _toolOutput = result.Ok ? PrettyJson(result.Result) : "Error: " + result.Error;
            // Reloading after a run refreshes the tool's last-run badge on the page while the
            // dialog stays on the same tool.
            await ReloadAfterToolChangeAsync(keepOpenToolName: _toolName.Trim());
        }
        catch (Exception ex)
        {
            _toolRunOk = false;
            _toolOutput = "Error: " + ex.Message;
            MauiProgram.LogToFile("Tool run failed: " + ex);
        }
        finally
        {
            _toolBusy = false;
        }
    }

    private async Task DeleteCurrentToolAsync()
    {
        // New tools have nothing stored to delete, so the call is skipped.
        if (_app is null || _toolBusy || _toolIsNew)
            return;
        _toolBusy = true;
        try
        {
            // The tool is deleted under the name of the tool that was opened, not the name typed
            // in the dialog. Errors are only logged, and the dialog stays open.
            await ToolHost().DeleteAsync(_tool!.Name);
            // The reload passes no tool name, so _tool becomes null and the dialog closes once the
            // app has been refreshed.
            await ReloadAfterToolChangeAsync(keepOpenToolName: null);
            _tool = null;
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile("Tool delete failed: " + ex.Message);
        }
        finally
        {
            _toolBusy = false;
        }
    }

    /// <summary>Reloads the app from the store and, if a tool is being edited, re-syncs the dialog to the fresh copy.</summary>
    private async Task ReloadAfterToolChangeAsync(string? keepOpenToolName)
    {
        // Reloads the app and notifies other listeners, then points _tool at the fresh copy by
        // case-insensitive name. With no name, or no match, the dialog closes.
        await LoadAsync();
        UiState.NotifyAppsChanged();
        // LoadAsync replaces _app with a new instance, so the old _tool reference would be stale.
        // Looking it up again keeps the dialog bound to the stored tool.
        if (keepOpenToolName is not null)
            _tool = _app?.Tools.FirstOrDefault(t => string.Equals(t.Name, keepOpenToolName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Formats a tool result for display. Blank becomes a placeholder, valid JSON is re-serialized
    /// with indentation, and any other text, such as a bare word, is returned unchanged.
    /// </summary>
    private static string PrettyJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "(no output)";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return JsonSerializer.Serialize(doc.RootElement, JsonOpts);
        }
        catch
        {
            return raw;
        }
    }
}
