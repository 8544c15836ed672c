/*
 * Renders the home page of the app. The page lists the user's own apps as cards, offers installs
 * from a published, signed catalog and offers one-click installs of built-in templates. On
 * initialization, LoadAsync and then LoadCatalogAsync fill the component's fields in that order.
 * BuildRenderTree reads only those fields and chooses, for each section, between a loading, error,
 * empty or populated view. Catalog installs verify the package and then stage it for the separate
 * import page. Template installs seed a fresh sample copy and then navigate straight to the new
 * app.
 */
#pragma warning disable 1591

namespace Vibes.App.Components.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    #nullable restore
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Samples;
using SydeTor.Vibes.Sharing;
using Vibes.App.Services;

#nullable disable
    [Microsoft.AspNetCore.Components.RouteAttribute("/")]
    public partial class Gallery : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the page in four parts: a static header with import and create links, the user's
        /// apps, the catalog section, and the templates section. The branches are tested in order,
        /// so while loading is true neither an earlier error nor an empty list is shown.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "vibe-page");
            __builder.AddMarkupContent(2, "<header class=\"vibe-hero\"><div class=\"vibe-hero__text\"><h1>Your apps</h1>\r\n            <p class=\"vibe-muted\">Little apps you built just by describing them. No spreadsheets, no setup.</p></div>\r\n        <div style=\"display:flex;gap:10px;align-items:center\"><a class=\"vibe-btn\" href=\"/import\">📦 Install a vibe</a>\r\n            <a class=\"vibe-btn vibe-btn--primary vibe-btn--lg\" href=\"/create\">✨ Build a new app</a></div></header>");
            // Order matters here: a load error is shown only after loading ends, and the
            // empty-state prompt appears only when the load succeeded with zero apps.
            if (_loading)
            {
                __builder.AddMarkupContent(3, "<div class=\"vibe-loading\">Loading your apps…</div>");
            }
            else if (_loadError is not null)
            {
                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "vibe-alert vibe-alert--error");
                __builder.AddContent(86, _loadError);
                __builder.CloseElement();
            }
            else if (_apps.Count == 0)
            {
                __builder.AddMarkupContent(4, "<div class=\"vibe-empty\"><div class=\"vibe-empty__icon\">🪄</div>\r\n            <h2>Make your first app</h2>\r\n            <p class=\"vibe-muted\">Describe what you want to track and Vibes builds it — fields, forms, and all.</p>\r\n            <a class=\"vibe-btn vibe-btn--primary vibe-btn--lg\" href=\"/create\">Get started</a></div>");
            }
            else
            {
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "vibe-grid");
                // Each card is a link to the app's own page; the card's accent colour is passed in
                // through a CSS custom property.
                foreach (var card in _apps)
                {
                    __builder.OpenElement(7, "a");
                    __builder.AddAttribute(8, "class", "vibe-card");
                    __builder.AddAttribute(9, "href", "/app/" + card.App.Slug);
                    __builder.AddAttribute(10, "style", "--accent:" + card.App.AccentColor);
                    __builder.OpenElement(11, "div");
                    __builder.AddAttribute(12, "class", "vibe-card__top");
                    __builder.OpenElement(13, "span");
                    __builder.AddAttribute(14, "class", "vibe-card__icon");
                    __builder.AddContent(15, card.App.Icon);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(16, "\r\n                        ");
                    __builder.OpenElement(17, "span");
                    __builder.AddAttribute(18, "class", "vibe-card__count");
                    // The badge is either a feature label or a record count.
                    __builder.AddContent(19, CardBadge(card));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(20, "\r\n                    ");
                    __builder.OpenElement(21, "div");
                    __builder.AddAttribute(22, "class", "vibe-card__title");
                    __builder.AddContent(23, card.App.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(24, "\r\n                    ");
                    __builder.OpenElement(25, "div");
                    __builder.AddAttribute(26, "class", "vibe-card__desc");
                    __builder.AddContent(27, card.App.Description);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(28, "section");
            __builder.AddAttribute(29, "class", "vibe-templates");
            __builder.AddMarkupContent(30, "<h2>From telmedex.com</h2>\r\n        ");
            __builder.AddMarkupContent(31, "<p class=\"vibe-muted\">Ready-made vibes published and signed by TelmeDex. Every install is reviewed before it lands.</p>");
            // While the fetch runs, the catalog shows a progress line. A null manifest shows the
            // service's error text or a generic fallback. An empty manifest shows a placeholder,
            // and otherwise one button is drawn per entry.
            if (_catalogLoading)
            {
                __builder.AddMarkupContent(32, "<div class=\"vibe-loading\">Checking the catalog…</div>");
            }
            else if (_catalog is null)
            {
                __builder.OpenElement(33, "p");
                __builder.AddAttribute(34, "class", "vibe-muted");
                // The fallback text is used when the service returned no error text, and also when
                // LoadCatalogAsync caught an exception and cleared _catalogError on purpose.
                __builder.AddContent(35, _catalogError ?? "Couldn't reach telmedex.com right now. Your own apps still work; try again later.");
                __builder.CloseElement();
            }
            else if (_catalog.Entries.Count == 0)
            {
                __builder.AddMarkupContent(36, "<p class=\"vibe-muted\">Nothing published yet — new vibes from telmedex.com will appear here.</p>");
            }
            else
            {
                __builder.OpenElement(37, "div");
                __builder.AddAttribute(38, "class", "vibe-template-row");
                foreach (var entry in _catalog.Entries)
                {
                    __builder.OpenElement(39, "button");
                    __builder.AddAttribute(40, "class", "vibe-template");
                    // The lambda captures the per-iteration entry, so each button installs its own
                    // catalog entry.
                    __builder.AddAttribute(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => InstallFromCatalogAsync(entry)));
                    // The disabled state is tracked per entry, so one install in progress blocks
                    // only its own button; the other entries stay clickable.
                    __builder.AddAttribute(42, "disabled", _catalogInstallBusy.Contains(entry.Id));
                    __builder.OpenElement(43, "span");
                    __builder.AddAttribute(44, "class", "vibe-template__icon");
                    __builder.AddContent(45, entry.Icon);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(46, "\r\n                        ");
                    __builder.OpenElement(47, "span");
                    __builder.AddAttribute(48, "class", "vibe-template__name");
                    __builder.AddContent(49, entry.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(50, "\r\n                        ");
                    __builder.OpenElement(51, "span");
                    __builder.AddAttribute(52, "class", "vibe-template__pitch");
                    __builder.AddContent(53, entry.Description);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(54, "\r\n                        ");
                    __builder.OpenElement(55, "span");
                    __builder.AddAttribute(56, "class", "vibe-pill");
                    __builder.AddAttribute(57, "title", "The package's publisher signature is checked on this device during install; anything that doesn't verify is refused.");
                    // The pill shows "Verifying…" for exactly as long as the entry's id is in the
                    // busy set.
                    __builder.AddContent(58, _catalogInstallBusy.Contains(entry.Id) ? "Verifying…" : "✒ Publisher-signed");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // Install errors are drawn below the entry row, so they appear only when the
                // catalog has at least one entry.
                if (_catalogInstallError is not null)
                {
                    __builder.OpenElement(59, "div");
                    __builder.AddAttribute(60, "class", "vibe-alert vibe-alert--error");
                    __builder.AddContent(61, _catalogInstallError);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\r\n\r\n    ");
            __builder.OpenElement(63, "section");
            __builder.AddAttribute(64, "class", "vibe-templates");
            __builder.AddMarkupContent(65, "<h2>Start from a template</h2>\r\n        ");
            __builder.AddMarkupContent(66, "<p class=\"vibe-muted\">Or tweak one after — everything is editable in plain English.</p>\r\n        ");
            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "vibe-template-row");
            // The template list is fixed when the component is constructed and is not reloaded.
            foreach (var sample in _templates)
            {
                __builder.OpenElement(69, "button");
                __builder.AddAttribute(70, "class", "vibe-template");
                __builder.AddAttribute(71, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => InstallTemplate(sample)));
                // Unlike catalog entries, all template buttons share one flag, so a single
                // template install disables every template button.
                __builder.AddAttribute(72, "disabled", _installing);
                __builder.OpenElement(73, "span");
                __builder.AddAttribute(74, "class", "vibe-template__icon");
                __builder.AddContent(75, sample.App.Icon);
                __builder.CloseElement();
                __builder.AddMarkupContent(76, "\r\n                    ");
                __builder.OpenElement(77, "span");
                __builder.AddAttribute(78, "class", "vibe-template__name");
                __builder.AddContent(79, sample.App.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\r\n                    ");
                __builder.OpenElement(81, "span");
                __builder.AddAttribute(82, "class", "vibe-template__pitch");
                __builder.AddContent(83, sample.Pitch);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The template error stays visible until the component is recreated, because nothing
            // here resets it to null.
            if (_templateError is not null)
            {
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "vibe-alert vibe-alert--error");
                __builder.AddContent(89, _templateError);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
       
    /// <summary>
    /// These services are supplied by dependency injection before initialization runs. They cover
    /// app storage, cross-page notification, navigation, handing packages to the import page, and
    /// catalog fetch and verification.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IVibeService Vibes { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private VibesUiState UiState { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Nav { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private VibeImportStagingService ImportStaging { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private Vibes.App.Services.VibesCatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Starts empty and is replaced as a whole by LoadAsync, so render code never sees a partly
    /// built list.
    /// </summary>
    private List<Card> _apps = new();
    private IReadOnlyList<VibeSample> _templates = VibeSampleLibrary.All();
    /// <summary>
    /// Both loading flags start true so the first render shows progress text rather than the
    /// empty-state prompt or a catalog error.
    /// </summary>
    private bool _loading = true;
    private bool _installing;
    private string? _loadError;
    private string? _templateError;
    private bool _catalogLoading = true;
    private VibeCatalogManifest? _catalog;
    private string? _catalogError;
    /// <summary>
    /// Holds the ids of catalog entries whose install is in progress. Ids are compared ignoring
    /// case, so "Notes" and "notes" share one guard.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _catalogInstallBusy = new(System.StringComparer.OrdinalIgnoreCase);
    private string? _catalogInstallError;

    /// <summary>
    /// The apps load first and the catalog second. The catalog section therefore keeps showing its
    /// progress text until the user's apps have loaded and rendered.
    /// </summary>
    protected override async Task OnInitializedAsync() { await LoadAsync(); await LoadCatalogAsync(); }

    private async Task LoadCatalogAsync()
    {
        // Set again so that a repeat call shows progress; after the first call it would otherwise
        // stay false.
        _catalogLoading = true;
        try
        {
            // The fetch runs on the thread pool. The manifest and the error text are both taken
            // from the result, so a manifest can arrive together with a message, or be null with
            // one.
            var fetched = await System.Threading.Tasks.Task.Run(() => Catalog.GetCatalogAsync());
            _catalog = fetched.Manifest;
            _catalogError = fetched.Error;
        }
        catch (Exception ex)
        {
            // After an exception only the message is logged. The error text is cleared so that the
            // render falls back to its generic "couldn't reach" wording rather than showing
            // exception text.
            MauiProgram.LogToFile("Gallery catalog load failed: " + ex.Message);
            _catalog = null;
            _catalogError = null;
        }
        finally
        {
            _catalogLoading = false;
            // An explicit re-render is needed because this method runs inside OnInitializedAsync
            // and should update the catalog section as soon as it finishes.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Installs a vibe from the published telmedex.com catalog. The
    /// package is fetched and independently verified on the device first, and
    /// only then handed to the ordinary preview/confirm import flow — so
    /// nothing installs without the customer looking at it and confirming.
    /// </summary>
    private async Task InstallFromCatalogAsync(VibeCatalogEntry entry)
    {
        // HashSet.Add returns false when the id is already present, so a second click on the same
        // entry while its install runs does nothing.
        if (!_catalogInstallBusy.Add(entry.Id)) return;
        _catalogInstallError = null;
        try
        {
            var fetched = await System.Threading.Tasks.Task.Run(() => Catalog.FetchVerifiedPackageAsync(entry));
            // A result that claims success but carries no JSON is treated as a failure too,
            // because staging needs the package text.
            if (!fetched.Ok || fetched.PackageJson is null)
            {
                _catalogInstallError = fetched.Error ?? "The package could not be verified.";
                return;
            }

            // Staging hands the verified JSON to the import page rather than installing it, so the
            // user still previews and confirms; the publisher falls back to "telmedex.com" when
            // the manifest is missing or its publisher is blank or whitespace.
            ImportStaging.Stage(new StagedVibeImport(
                fetched.PackageJson,
                "catalog",
                "telmedex.com catalog",
                true,
                string.IsNullOrWhiteSpace(_catalog?.Publisher) ? "telmedex.com" : _catalog!.Publisher));
            // Navigation happens only after staging, so the import page finds the package waiting
            // for it.
            Nav.NavigateTo("/import");
        }
        catch (Exception ex)
        {
            // The full exception, stack included, goes to the log file, while the user sees only
            // its message.
            MauiProgram.LogToFile($"Gallery catalog install failed: {ex}");
            _catalogInstallError = ex.Message;
        }
        finally
        {
            // Removed in finally so the button re-enables and the pill resets on success, on
            // failure and on an early return alike.
            _catalogInstallBusy.Remove(entry.Id);
            StateHasChanged();
        }
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // Apps are listed and then counted one at a time, each count awaited before the next.
            // Loading time therefore grows with the number of apps.
            var built = await System.Threading.Tasks.Task.Run(async () =>
            {
                var apps = await Vibes.ListAppsAsync();
                var cards = new List<Card>(apps.Count);
                foreach (var app in apps)
                {
                    var count = await Vibes.CountRecordsAsync(app);
                    cards.Add(new Card(app, count));
                }
                return cards;
            });
            // The list is replaced only on success; on failure the previous list (empty at first)
            // remains, and the page then shows a load error instead of the empty-state prompt.
            _apps = built;
        }
        catch (Exception ex) { MauiProgram.LogToFile("Gallery load failed: " + ex.Message); _loadError = "Couldn't load your apps right now. Please try again later."; }
        finally { _loading = false; StateHasChanged(); }
    }

    private async Task InstallTemplate(VibeSample sample)
    {
        // Guards against a second click that arrives before the disabled attribute has been
        // rendered.
        if (_installing) return;
        _installing = true;
        try
        {
            // A fresh copy of the sample is seeded, not the instance bound to the button, so the
            // one shared from the library list is not handed to the installer.
            var app = await System.Threading.Tasks.Task.Run(() => VibeSampleSeeder.InstallAsync(Vibes, CloneSample(sample)));
            // Other parts of the UI that list apps are told to refresh before the page leaves.
            UiState.NotifyAppsChanged();
            Nav.NavigateTo("/app/" + app.Slug);
        }
        catch (Exception ex) { MauiProgram.LogToFile("Install template failed: " + ex.Message); _templateError = "That template couldn't be installed. Please try again."; }
        finally { _installing = false; }
    }

    private static VibeSample CloneSample(VibeSample s)
    {
        // The sample is looked up again by name in a newly fetched library list. If no sample has
        // that name, First throws, and InstallTemplate reports that as a template error.
        return VibeSampleLibrary.All().First(x => x.App.Name == s.App.Name);
    }

    /// <summary>
    /// The first true flag wins, in the order shown. Otherwise the count is pluralized: 1 gives "1
    /// record", and 0 or 5 give "0 records" or "5 records".
    /// </summary>
    private static string CardBadge(Card card)
        => card.App.IsArcadeGame ? "Playable game" :
           card.App.IsAppLauncher ? "App launcher" :
           card.App.IsCalendarWeather ? "Calendar weather" :
           card.App.IsSystemTroubleshooter ? "System troubleshooter" :
           $"{card.Count} {(card.Count == 1 ? "record" : "records")}";

    /// <summary>
    /// Pairs an app definition with the record count read at load time; the count is not refreshed
    /// until the page loads again.
    /// </summary>
    private record Card(VibeAppDefinition App, int Count);
#nullable disable
    }
}
#pragma warning restore 1591
