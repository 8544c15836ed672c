/*
 * Renders the page where a user describes an app, can attach pictures and can opt into live CRM
 * data, then asks the injected app service to build it with an AI model or with the local offline
 * designer. The render tree reads private fields for the description, vision support, CRM flag,
 * busy flag, error, warning and built slug. Event handlers change those fields, and Blazor
 * re-renders after each handler. A build first loads the CRM entity catalog when the CRM box is
 * ticked and folds it into the prompt. It then runs the build and either navigates to the new app,
 * shows a warning with an open link, or shows an error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Chat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Sharing;
using Vibes.App.Components.Shared;
using Vibes.App.Services;

namespace Vibes.App.Components.Pages;

[Route("/create")]
public class CreateApp : ComponentBase
{
    /// <summary>
    /// Bound to the textarea on every input. Empty or whitespace-only text disables both build
    /// buttons and makes BuildAsync return at once.
    /// </summary>
    private string _description = string.Empty;
    private bool _modelSupportsVision = true;   // matches the picker's default until it reports
    private bool _useCrm;
    /// <summary>
    /// Captured from the rendered attach component after it renders, so it can be null before that;
    /// every use goes through ?. for that reason.
    /// </summary>
    private VibeImageAttach? _attach;
    /// <summary>
    /// True while BuildAsync runs. It disables every input and button and keeps a second build from
    /// starting over the first.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Shown in an error alert when non-empty, and cleared at the start of each build.
    /// </summary>
    private string? _error;
    // Set when the app BUILT but its model produced no working layout, so the page renders but
    // shows nothing. Distinct from a hard failure: we still offer to open it, with an explanation.
    private string? _warning;
    /// <summary>
    /// Slug of an app that built with a warning. The warning alert renders only when this and
    /// _warning are both set, and its link points to /app/ plus this slug.
    /// </summary>
    private string? _builtSlug;

    /// <summary>
    /// Each entry becomes a chip button that copies its text into the description.
    /// </summary>
    private readonly string[] _ideas =
    {
        "Track my expenses with an amount, category, and date",
        "A reading list of books with a status and 1-5 rating",
        "A simple CRM for my contacts and follow-ups",
        "Track job applications from applied to offer",
        "Monitor my servers — host, environment, status, CPU",
        "A neon maze chase game with pellets, power-ups, enemies, score, lives, and keyboard controls",
        "Daily habits with a streak count",
    };

    /// <summary>
    /// Builds, saves and deletes apps. The build calls return a result whose Success, App, Message
    /// and Warning decide which branch BuildAsync takes.
    /// </summary>
    [Inject] private SydeTor.Vibes.Abstractions.IVibeService Vibes { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Notified through NotifyAppsChanged after every successful build.
    /// </summary>
    [Inject] private VibesUiState UiState { get; set; } = null!;
    /// <summary>
    /// Supplies the HttpClient handed to the CRM client when the catalog is loaded.
    /// </summary>
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor's diff uses to match frames between renders,
    /// so they must stay constant and in source order. The chip loop reuses the same numbers for
    /// each idea, which the diff allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-page vibe-page--builder");
        builder.AddMarkupContent(2,
            "<header class=\"vibe-hero\"><div class=\"vibe-hero__text\"><h1>Build a new app</h1>\r\n" +
            "            <p class=\"vibe-muted\">Describe the app, workflow, or playable experience you want. Vibes turns detailed ideas into something real you can refine.</p></div></header>\r\n\r\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vibe-builder");

        // Model row
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "vibe-builder__modelrow");
        builder.AddMarkupContent(7, "<span class=\"vibe-muted\">Model:</span>\r\n            ");
        // The picker reports its resolved model through OnChoiceResolved. Until it does,
        // _modelSupportsVision stays true, so pictures can be attached before it answers.
        builder.OpenComponent<VibeModelPicker>(8);
        builder.AddComponentParameter(9, "FunctionType", "vibe-builder");
        builder.AddComponentParameter(10, "SeedPrompt", "build a database app");
        builder.AddComponentParameter(11, "PreferVision", true);
        builder.AddComponentParameter(12, "Disabled", _building);
        builder.AddComponentParameter(13, "OnChoiceResolved",
            EventCallback.Factory.Create<ChatModelChoice>(this, OnModelChoiceResolved));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n        ");

        // Description box wrapped in the picture attacher
        builder.OpenComponent<VibeImageAttach>(15);
        // Attaching is blocked while a build runs or when the chosen model cannot take images.
        builder.AddComponentParameter(16, "Disabled", _building || !_modelSupportsVision);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(18, "textarea");
            inner.AddAttribute(19, "class", "vibe-textarea vibe-textarea--builder");
            inner.AddAttribute(20, "rows", "12");
            inner.AddAttribute(21, "placeholder",
                "e.g. Build a field-service work order app with customers, sites, technicians, parts used, status flow, signatures, and reports by technician. Or make a neon maze chase arcade game with pellets, enemies, power-ups, score, lives, and keyboard controls.");
            inner.AddAttribute(22, "disabled", _building);
            // The value attribute plus an oninput binder is the hand-written form of binding on
            // input, so _description changes on each keystroke rather than when the box loses
            // focus.
            inner.AddAttribute(23, "value", BindConverter.FormatValue(_description));
            inner.AddAttribute(24, "oninput",
                EventCallback.Factory.CreateBinder(this, (string value) => _description = value, _description));
            // Tells the renderer that the handler above updates value, so the diff does not treat
            // the DOM value as unchanged.
            inner.SetUpdatesAttributeName("value");
            inner.CloseElement();
        }));
        // Stores the component instance so OnModelChoiceResolved can clear its pictures and
        // BuildAsync can read them.
        builder.AddComponentReferenceCapture(25, reference => _attach = (VibeImageAttach)reference);
        builder.CloseComponent();

        if (!_modelSupportsVision)
        {
            builder.AddMarkupContent(26,
                "<p class=\"vibe-muted vibe-builder__visionnote\">The selected model can't see images — switch models above to attach screenshots or mockups.</p>");
        }

        // Idea chips
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "vibe-chips");
        foreach (var idea in _ideas)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "vibe-chip");
            // idea is the foreach variable, so each lambda captures its own string.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Use(idea)));
            builder.AddAttribute(32, "disabled", _building);
            builder.AddContent(33, idea);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n        ");

        // CRM option
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "vibe-checkitem");
        builder.AddAttribute(37, "style", "align-items:flex-start; margin-top:14px");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "checkbox");
        builder.AddAttribute(40, "disabled", _building);
        // The checkbox pairs checked with onchange, and the binder writes the new bool into
        // _useCrm.
        builder.AddAttribute(41, "checked", BindConverter.FormatValue(_useCrm));
        builder.AddAttribute(42, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => _useCrm = value, _useCrm));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n            ");
        builder.AddMarkupContent(44,
            "<span><strong>Use live SwarmCRM data</strong>\r\n" +
            "                <span class=\"vibe-muted\" style=\"display:block\">\r\n" +
            "                    Canonical CRM records stay in SwarmCRM. Vibes will create only private workflow tables and live CRM references.\r\n" +
            "                </span></span>");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n\r\n        ");

        // Actions
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "vibe-builder__actions");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "vibe-btn vibe-btn--primary vibe-btn--lg");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BuildAsync(false)));
        // Both build buttons share this condition, which mirrors the guard at the top of
        // BuildAsync.
        builder.AddAttribute(51, "disabled", _building || string.IsNullOrWhiteSpace(_description));
        if (_building)
        {
            builder.AddMarkupContent(52, "<span class=\"vibe-spinner\"></span> ");
            builder.AddMarkupContent(53, "<span>Building your app…</span>");
        }
        else
        {
            builder.AddMarkupContent(54, "<span>✨ Build it</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n            ");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "vibe-btn vibe-btn--lg");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BuildAsync(true)));
        builder.AddAttribute(59, "disabled", _building || string.IsNullOrWhiteSpace(_description));
        builder.AddMarkupContent(60, "\n                Build offline\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n            ");
        builder.AddMarkupContent(62, "<a class=\"vibe-btn\" href=\"/\">Cancel</a>");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n        ");
        builder.AddMarkupContent(64,
            "<p class=\"vibe-muted vibe-builder__visionnote\">Build offline uses Vibes' built-in local designer and never contacts an AI provider.</p>");

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "vibe-alert vibe-alert--error");
            builder.AddContent(67, _error);
            builder.CloseElement();
        }

        // Both values are needed because the link is built from the slug.
        if (!string.IsNullOrEmpty(_warning) && _builtSlug != null)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "vibe-alert vibe-alert--warn");
            builder.OpenElement(70, "p");
            builder.AddAttribute(71, "style", "margin:0 0 8px");
            builder.AddContent(72, _warning);
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                ");
            builder.OpenElement(74, "a");
            builder.AddAttribute(75, "class", "vibe-btn");
            builder.AddAttribute(76, "href", "/app/" + _builtSlug);
            builder.AddMarkupContent(77, "Open the starter anyway →");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(78,
            "<p class=\"vibe-builder__hint vibe-muted\">\r\n" +
            "            Tip: the more detail you give — the fields you care about, statuses, dates, amounts — the better the result.\r\n" +
            "            Paste or attach screenshots, mockups, or sketches to show what you mean.\r\n" +
            "            You can refine anything afterward, also in plain English.\r\n" +
            "        </p>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Replaces, rather than appends to, whatever the user typed.
    /// </summary>
    private void Use(string idea) => _description = idea;

    /// <summary>
    /// Called by the picker when it resolves a model. Storing the flag disables the attach
    /// component and shows the vision note on the next render.
    /// </summary>
    private void OnModelChoiceResolved(ChatModelChoice choice)
    {
        _modelSupportsVision = choice.SupportsVision;
        if (!_modelSupportsVision)
            _attach?.Clear();   // a non-vision model can't see the picture — don't send or force one
    }

    // offline → build with the local designer (no AI provider) instead of the AI.
    // Attached pictures are ignored in offline mode; it's the no-AI path.
    private async Task BuildAsync(bool offline)
    {
        // Repeats the buttons' disabled check, so a call made while a build runs, or with an empty
        // prompt, does nothing.
        if (_building || string.IsNullOrWhiteSpace(_description))
            return;

        // Setting _building before the first await means the render Blazor does at that await
        // shows the spinner and disabled controls. Old results are cleared so they don't sit
        // beside the new outcome.
        _building = true;
        _error = null;
        _warning = null;
        _builtSlug = null;
        try
        {
            var userDescription = _description.Trim();
            IReadOnlyList<CrmEntity>? crmEntities = null;
            // The CRM path changes only the prompt sent to the AI. userDescription stays the plain
            // text used for the offline build and for the no-duplication check.
            var buildDescription = userDescription;
            if (_useCrm)
            {
                var catalogResult = await LoadCrmCatalogAsync();
                // A catalog failure stops the build before any model is called. The finally block
                // still resets _building.
                if (catalogResult.Error != null)
                {
                    _error = catalogResult.Error;
                    return;
                }

                crmEntities = catalogResult.Entities;
                buildDescription = VibeCrmIntegrationPlanner.BuildBuilderPrompt(userDescription, crmEntities);
            }

            // Only send a picture the AI could actually use: offline builds use the local
            // designer (no AI).
            var images = offline ? null : _attach?.Images;

            // Run off the main thread.
            var result = await Task.Run(() => offline
                ? Vibes.CreateAppOfflineAsync(userDescription)
                : Vibes.CreateAppFromTextAsync(buildDescription, images));

            // A result that reports success without an app falls to the error branch and shows its
            // Message.
            if (result.Success && result.App != null)
            {
                // crmEntities is non-null only when the catalog loaded, so this runs only on the
                // CRM path after a good build.
                if (_useCrm && crmEntities != null)
                {
                    // The gate checks the built app against the CRM entities and the user's own
                    // text. On failure the new app is deleted and the gate's error is shown. On
                    // success the app is saved again before the UI is notified.
                    var binding = VibeCrmIntegrationPlanner.ApplyNoDuplicationGate(
                        result.App,
                        crmEntities,
                        userDescription);
                    if (!binding.Success)
                    {
                        await Vibes.DeleteAppAsync(result.App.Id);
                        _error = binding.Error;
                        return;
                    }

                    await Vibes.SaveAppAsync(result.App);
                }

                // Runs for every successful build, with or without a warning.
                UiState.NotifyAppsChanged();
                if (!string.IsNullOrWhiteSpace(result.Warning))
                {
                    // Built, but with no working layout — don't silently drop the user on a
                    // blank page. Show why and let them open it to fix/rebuild.
                    _warning = result.Warning;
                    _builtSlug = result.App.Slug;
                }
                else
                {
                    // Only a build without a warning navigates away. A build with a warning stays
                    // on this page and offers the open link.
                    Nav.NavigateTo($"/app/{result.App.Slug}");
                }
            }
            else
            {
                _error = result.Message;
            }
        }
        catch (Exception ex)
        {
            _error = "Something went wrong while building your app. Please try again.";
            // The user sees a fixed message, and the exception detail goes only to the log file.
            MauiProgram.LogToFile($"CreateApp build failed: {ex}");
        }
        finally
        {
            // Runs on every exit, including the early returns, so the form always unlocks.
            _building = false;
        }
    }

    /// <summary>
    /// On any failure it returns an empty list with a message the user can read; otherwise it
    /// returns the entities with a null error. BuildAsync checks only Error.
    /// </summary>
    private async Task<(IReadOnlyList<CrmEntity> Entities, string? Error)> LoadCrmCatalogAsync()
    {
        string url;
        string key;
        try
        {
            // Reads the URL from preferences and the API key from secure storage. A null from
            // either becomes empty, which the check below treats as not connected.
            url = Preferences.Default.Get(VibesCrmConnection.BaseUrlKey, string.Empty) ?? string.Empty;
            key = await SecureStorage.Default.GetAsync(VibesCrmConnection.ApiKeyKey) ?? string.Empty;
        }
        catch (Exception ex)
        {
            // A failure to read storage is logged and then reported with the same message as
            // missing settings.
            MauiProgram.LogToFile($"CreateApp CRM settings read failed: {ex}");
            return (Array.Empty<CrmEntity>(), "Connect to SwarmCRM in Settings before building a CRM-integrated app.");
        }

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key))
        {
            return (
                Array.Empty<CrmEntity>(),
                "Connect to SwarmCRM in Settings before building a CRM-integrated app.");
        }

        var client = new CrmDataClient(HttpFactory.CreateClient());
        // Both values are trimmed on each use, so stray spaces in settings don't reach the calls.
        // The ping must succeed before entities are requested.
        var ping = await client.PingAsync(url.Trim(), key.Trim());
        if (!ping.Ok)
            return (Array.Empty<CrmEntity>(), ping.Error ?? "Vibes could not reach SwarmCRM.");

        var scopes = ping.Scopes;
        // The scope match ignores case, so DATA:READ passes as well.
        if (!scopes.Any(s => string.Equals(s, "data:read", StringComparison.OrdinalIgnoreCase)))
            return (Array.Empty<CrmEntity>(), "That SwarmCRM API key needs the data:read scope.");

        var entities = await client.GetEntitiesAsync(url.Trim(), key.Trim());
        // An empty entity list stops the build instead of going on with no CRM entities to work
        // from.
        if (entities.Count == 0)
            return (Array.Empty<CrmEntity>(), "SwarmCRM did not return any readable entities for that key.");

        return (entities, null);
    }
}
