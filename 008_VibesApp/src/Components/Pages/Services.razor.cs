/*
 * Renders the /services page: it loads service definitions from the injected catalog, groups them
 * by kind and lets the user add, delete or test-call them. Two modal dialogs, one to add a service
 * and one to test it, are shown or hidden by private flags. Each button handler is bound to this
 * component, so Blazor re-renders the page when the handler finishes. LoadAsync runs on first
 * initialisation and again after every successful add or delete to refresh the list. The single
 * _busy flag is shared by saving and test calls, so neither can start while the other is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;

namespace Vibes.App.Components.Pages;

/// <summary>Manage services — the portable tools everything uses. Add APIs, AI models, or little functions; agents add their own through the same contract.</summary>
[Route("/services")]
public class Services : ComponentBase
{
    /// <summary>
    /// Assigned by injection before OnInitializedAsync runs; the null! only silences the nullable
    /// warning. Every list, add, delete and call on this page goes through it.
    /// </summary>
    [Inject] private IServiceCatalog Catalog { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by LoadAsync and only read while rendering; it stays empty if the first
    /// load fails.
    /// </summary>
    private List<ServiceDefinition> _services = new();
    /// <summary>
    /// Starts true so the first render, which happens before LoadAsync finishes, shows "Loading…"
    /// instead of the empty-state panel.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared by SaveAsync and RunTestAsync: it blocks re-entry into either method and disables
    /// both the Add and Call buttons.
    /// </summary>
    private bool _busy;

    // ---- add form ----
    private bool _showAdd;
    /// <summary>
    /// Null means no error alert is shown. SaveAsync sets it on a compile failure or an exception,
    /// and both OpenAdd and the start of SaveAsync clear it.
    /// </summary>
    private string _addError;
    /// <summary>
    /// Holds the selected option value. SaveAsync converts it with Enum.Parse, so each option value
    /// in the Kind select must match a ServiceKind member name exactly (Http, CSharp, Llm).
    /// </summary>
    private string _kind = "Http";
    /// <summary>
    /// Form fields for every kind live side by side and keep their text when the kind changes;
    /// SaveAsync only reads the ones that belong to the chosen kind.
    /// </summary>
    private string _name = "", _desc = "", _when = "";
    private string _baseUrl = "", _path = "", _query = "";
    /// <summary>
    /// _authScheme is one of "none", "bearer", "header" or "query", matching the Auth select's
    /// option values.
    /// </summary>
    private string _authScheme = "none", _authName = "", _secret = "";
    private string _source = "";
    private string _provider = "", _model = "", _system = "";

    // ---- test ----
    private bool _showTest;
    /// <summary>
    /// The service shown in the test dialog, set by OpenTest; the dialog renders only when this is
    /// non-null and _showTest is true.
    /// </summary>
    private ServiceDefinition _testService;
    private List<Pair> _testArgs = new();
    /// <summary>
    /// Null hides the result panel; RunTestAsync clears it before each call and fills it
    /// afterwards.
    /// </summary>
    private string _testResult;
    /// <summary>
    /// A mutable class rather than a tuple, so the binding setters in the test dialog can write
    /// each row's key and value back in place.
    /// </summary>
    private sealed class Pair { public string Key { get; set; } = ""; public string Value { get; set; } = ""; }

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Blazor compares trees by these
    /// numbers, so each source position needs its own constant; inside loops the same numbers
    /// repeat for every item. New elements need new unused numbers. Both dialogs are emitted after
    /// the page div is closed, so they render as its siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-page");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "vibe-hero");
        builder.AddMarkupContent(4, "<div class=\"vibe-hero__text\"><h1>Services</h1>\r\n            <p class=\"vibe-muted\">Every capability your apps and agents can use — APIs, AI models, and little functions. Add your own; agents add theirs. This is the toolbox the whole frame is built from.</p></div>\r\n        ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "vibe-btn vibe-btn--primary vibe-btn--lg");
        // OpenAdd resets every form field before showing the dialog.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdd));
        builder.AddMarkupContent(8, "＋ Add a service");
        builder.CloseElement();
        builder.CloseElement();

        // While loading, neither the kind groups nor the empty-state panel is rendered.
        if (_loading)
        {
            builder.AddMarkupContent(9, "<div class=\"vibe-loading\">Loading…</div>");
        }
        else
        {
            // Groups are ordered by the ServiceKind value itself, so the order follows the enum,
            // not the label text. Cards inside each group are sorted by Name.
            foreach (var group in _services.GroupBy(s => s.Kind).OrderBy(g => g.Key))
            {
                builder.OpenElement(10, "h2");
                builder.AddAttribute(11, "class", "vibe-section-h");
                builder.AddContent(12, KindLabel(group.Key));
                builder.CloseElement();
                builder.AddMarkupContent(13, "\r\n            ");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "vibe-grid");
                foreach (var service in group.OrderBy(x => x.Name))
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "vibe-settings-card");

                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "vibe-provider__head");
                    builder.OpenElement(20, "div");
                    builder.OpenElement(21, "strong");
                    builder.AddContent(22, service.Name);
                    builder.CloseElement();
                    // The key pill only reflects that a credential reference exists; the secret
                    // itself is never shown here.
                    if (!string.IsNullOrEmpty(service.CredentialRef))
                        builder.AddMarkupContent(23, "<span class=\"vibe-pill vibe-bool--yes\">🔑 key</span>");
                    // Services added from this page are saved with CreatedBy "user", so they never
                    // get this pill.
                    if (service.CreatedBy == "agent")
                        builder.AddMarkupContent(24, "<span class=\"vibe-pill\">by agent</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(25, "\r\n                        ");

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "vibe-agentcard__desc");
                    builder.AddContent(28, service.Description);
                    builder.CloseElement();

                    // The "When:" line is left out when WhenToUse is null, empty or whitespace.
                    if (!string.IsNullOrWhiteSpace(service.WhenToUse))
                    {
                        builder.OpenElement(29, "div");
                        builder.AddAttribute(30, "class", "vibe-field__help");
                        builder.AddContent(31, "When: ");
                        builder.AddContent(32, service.WhenToUse);
                        builder.CloseElement();
                    }

                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "vibe-settings-card__actions");
                    builder.OpenElement(35, "button");
                    builder.AddAttribute(36, "class", "vibe-btn vibe-btn--sm");
                    // The lambda captures the foreach variable. C# gives each iteration a fresh
                    // variable, so each card's button opens its own service.
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTest(service)));
                    builder.AddContent(38, "Test");
                    builder.CloseElement();
                    builder.AddMarkupContent(39, "\r\n                            ");
                    builder.OpenElement(40, "button");
                    builder.AddAttribute(41, "class", "vibe-btn vibe-btn--sm vibe-btn--danger-ghost");
                    // Deletes right away with no confirmation step.
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(service)));
                    builder.AddContent(43, "Delete");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Only reached after loading has finished; with an empty list the group loop above
            // rendered nothing, so this panel takes its place.
            if (_services.Count == 0)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "vibe-empty");
                builder.AddMarkupContent(46, "<div class=\"vibe-empty__icon\">🧰</div>");
                builder.AddMarkupContent(47, "<h2>No services yet</h2>");
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "class", "vibe-btn vibe-btn--primary");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdd));
                builder.AddContent(51, "Add one");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (_showAdd)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "vibe-overlay");
            // Clicking the dimmed overlay closes the dialog without clearing the form. OpenAdd
            // clears it on the next open.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAdd = false));
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "vibe-dialog");
            // Stops clicks inside the dialog from bubbling up to the overlay's handler, which
            // would otherwise close the dialog on every click in the form.
            builder.AddEventStopPropagationAttribute(57, "onclick", true);

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "vibe-dialog__head");
            builder.AddMarkupContent(60, "<h2>Add a service</h2>");
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "class", "vibe-iconbtn");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAdd = false));
            builder.AddMarkupContent(64, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n            ");

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "vibe-dialog__body");

            builder.AddMarkupContent(68, "<label class=\"vibe-field__label\">Kind</label>\r\n                ");
            builder.OpenElement(69, "select");
            builder.AddAttribute(70, "class", "vibe-input");
            // AddBoundValue uses two sequence numbers, here 71 and 72, which is why the next
            // element starts at 73. Every later call site skips one number the same way.
            AddBoundValue(builder, 71, _kind, v => _kind = v);
            builder.OpenElement(73, "option");
            builder.AddAttribute(74, "value", "Http");
            builder.AddContent(75, "HTTP API");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                    ");
            builder.OpenElement(77, "option");
            builder.AddAttribute(78, "value", "CSharp");
            builder.AddContent(79, "C# function");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n                    ");
            builder.OpenElement(81, "option");
            builder.AddAttribute(82, "value", "Llm");
            builder.AddContent(83, "AI model");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n                ");

            builder.AddMarkupContent(85, "<label class=\"vibe-field__label\">Name</label>\r\n                ");
            builder.OpenElement(86, "input");
            builder.AddAttribute(87, "class", "vibe-input");
            builder.AddAttribute(88, "placeholder", "e.g. weather_api");
            AddBoundValue(builder, 89, _name, v => _name = v);
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n                ");

            builder.AddMarkupContent(92, "<label class=\"vibe-field__label\">Description</label>\r\n                ");
            builder.OpenElement(93, "input");
            builder.AddAttribute(94, "class", "vibe-input");
            builder.AddAttribute(95, "placeholder", "What it does");
            AddBoundValue(builder, 96, _desc, v => _desc = v);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                ");

            builder.AddMarkupContent(99, "<label class=\"vibe-field__label\">When to use</label>\r\n                ");
            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "class", "vibe-input");
            builder.AddAttribute(102, "placeholder", "When it's the best option");
            AddBoundValue(builder, 103, _when, v => _when = v);
            builder.CloseElement();

            // Changing the Kind select fires its binder, which triggers a re-render, so this
            // branch swaps the kind-specific fields at once. Any value that is not "Http" or
            // "CSharp" falls into the AI-model branch.
            if (_kind == "Http")
            {
                builder.AddMarkupContent(105, "<label class=\"vibe-field__label\">Base URL</label>\r\n                    ");
                builder.OpenElement(106, "input");
                builder.AddAttribute(107, "class", "vibe-input");
                builder.AddAttribute(108, "placeholder", "https://api.example.com");
                AddBoundValue(builder, 109, _baseUrl, v => _baseUrl = v);
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                    ");

                builder.AddMarkupContent(112, "<label class=\"vibe-field__label\">Path (use {arg} placeholders)</label>\r\n                    ");
                builder.OpenElement(113, "input");
                builder.AddAttribute(114, "class", "vibe-input");
                builder.AddAttribute(115, "placeholder", "v1/weather/{city}");
                AddBoundValue(builder, 116, _path, v => _path = v);
                builder.CloseElement();
                builder.AddMarkupContent(118, "\r\n                    ");

                builder.AddMarkupContent(119, "<label class=\"vibe-field__label\">Query (k=template; …)</label>\r\n                    ");
                builder.OpenElement(120, "input");
                builder.AddAttribute(121, "class", "vibe-input");
                builder.AddAttribute(122, "placeholder", "units=metric");
                AddBoundValue(builder, 123, _query, v => _query = v);
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n                    ");

                builder.AddMarkupContent(126, "<label class=\"vibe-field__label\">Auth</label>\r\n                    ");
                builder.OpenElement(127, "select");
                builder.AddAttribute(128, "class", "vibe-input");
                AddBoundValue(builder, 129, _authScheme, v => _authScheme = v);
                builder.OpenElement(131, "option");
                builder.AddAttribute(132, "value", "none");
                builder.AddContent(133, "None");
                builder.CloseElement();
                builder.AddMarkupContent(134, "\r\n                        ");
                builder.OpenElement(135, "option");
                builder.AddAttribute(136, "value", "bearer");
                builder.AddContent(137, "Bearer token");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\r\n                        ");
                builder.OpenElement(139, "option");
                builder.AddAttribute(140, "value", "header");
                builder.AddContent(141, "Header");
                builder.CloseElement();
                builder.AddMarkupContent(142, "\r\n                        ");
                builder.OpenElement(143, "option");
                builder.AddAttribute(144, "value", "query");
                builder.AddContent(145, "Query param");
                builder.CloseElement();
                builder.CloseElement();

                // Only header and query auth need a name (the header or parameter to fill); bearer
                // needs just the secret.
                if (_authScheme is "header" or "query")
                {
                    builder.AddMarkupContent(146, "<label class=\"vibe-field__label\">Auth name</label>\r\n                        ");
                    builder.OpenElement(147, "input");
                    builder.AddAttribute(148, "class", "vibe-input");
                    builder.AddAttribute(149, "placeholder", _authScheme == "header" ? "X-Api-Key" : "key");
                    AddBoundValue(builder, 150, _authName, v => _authName = v);
                    builder.CloseElement();
                }
                // The secret field appears for every scheme except "none".
                if (_authScheme != "none")
                {
                    builder.AddMarkupContent(152, "<label class=\"vibe-field__label\">API key / secret</label>\r\n                        ");
                    builder.OpenElement(153, "input");
                    builder.AddAttribute(154, "class", "vibe-input");
                    builder.AddAttribute(155, "type", "password");
                    builder.AddAttribute(156, "placeholder", "stored separately; never shown to the model");
                    AddBoundValue(builder, 157, _secret, v => _secret = v);
                    builder.CloseElement();
                }
            }
            else if (_kind == "CSharp")
            {
                builder.AddMarkupContent(159, "<label class=\"vibe-field__label\">C# (use Input + await Web.Get(url), end with return …)</label>\r\n                    ");
                builder.OpenElement(160, "textarea");
                builder.AddAttribute(161, "class", "vibe-input");
                builder.AddAttribute(162, "rows", "6");
                builder.AddAttribute(163, "placeholder", "var b = await Web.Get(\"https://…\"); return b;");
                AddBoundValue(builder, 164, _source, v => _source = v);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(166, "<label class=\"vibe-field__label\">Provider (optional)</label>\r\n                    ");
                builder.OpenElement(167, "input");
                builder.AddAttribute(168, "class", "vibe-input");
                builder.AddAttribute(169, "placeholder", "OpenAI / Ollama / …");
                AddBoundValue(builder, 170, _provider, v => _provider = v);
                builder.CloseElement();
                builder.AddMarkupContent(172, "\r\n                    ");

                builder.AddMarkupContent(173, "<label class=\"vibe-field__label\">Model (optional)</label>\r\n                    ");
                builder.OpenElement(174, "input");
                builder.AddAttribute(175, "class", "vibe-input");
                builder.AddAttribute(176, "placeholder", "gpt-5-mini");
                AddBoundValue(builder, 177, _model, v => _model = v);
                builder.CloseElement();
                builder.AddMarkupContent(179, "\r\n                    ");

                builder.AddMarkupContent(180, "<label class=\"vibe-field__label\">System prompt (optional)</label>\r\n                    ");
                builder.OpenElement(181, "input");
                builder.AddAttribute(182, "class", "vibe-input");
                AddBoundValue(builder, 183, _system, v => _system = v);
                builder.CloseElement();
            }

            if (_addError != null)
            {
                builder.OpenElement(185, "div");
                builder.AddAttribute(186, "class", "vibe-alert vibe-alert--error");
                builder.AddContent(187, _addError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(188, "\r\n            ");

            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(191, "<span class=\"vibe-spacer\"></span>\r\n                ");
            builder.OpenElement(192, "button");
            builder.AddAttribute(193, "class", "vibe-btn");
            builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAdd = false));
            builder.AddContent(195, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n                ");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Binding updates on change, not on each keystroke, so a newly typed name enables Add
            // only once the input commits, for example on blur. SaveAsync repeats this check.
            builder.AddAttribute(200, "disabled", _busy || string.IsNullOrWhiteSpace(_name));
            builder.AddContent(201, _busy ? "Saving…" : "Add");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Both conditions are needed: _showTest controls visibility, and the null check protects
        // the _testService.Name read below.
        if (_showTest && _testService != null)
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "vibe-overlay");
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showTest = false));
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "vibe-dialog");
            builder.AddEventStopPropagationAttribute(207, "onclick", true);

            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "vibe-dialog__head");
            builder.OpenElement(210, "h2");
            builder.AddMarkupContent(211, "Test “");
            builder.AddContent(212, _testService.Name);
            builder.AddMarkupContent(213, "”");
            builder.CloseElement();
            builder.OpenElement(214, "button");
            builder.AddAttribute(215, "class", "vibe-iconbtn");
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showTest = false));
            builder.AddMarkupContent(217, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(218, "\r\n            ");

            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "vibe-dialog__body");
            builder.AddMarkupContent(221, "<p class=\"vibe-muted\">Arguments</p>");
            foreach (var row in _testArgs)
            {
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "fd-row__controls");
                builder.AddAttribute(224, "style", "margin-bottom:6px");
                builder.OpenElement(225, "input");
                builder.AddAttribute(226, "class", "vibe-input");
                builder.AddAttribute(227, "style", "flex:1");
                builder.AddAttribute(228, "placeholder", "name");
                // Each setter captures its own row, so edits write into that Pair and are read
                // later by RunTestAsync.
                AddBoundValue(builder, 229, row.Key, v => row.Key = v);
                builder.CloseElement();
                builder.AddMarkupContent(231, "\r\n                        ");
                builder.OpenElement(232, "input");
                builder.AddAttribute(233, "class", "vibe-input");
                builder.AddAttribute(234, "style", "flex:2");
                builder.AddAttribute(235, "placeholder", "value");
                AddBoundValue(builder, 236, row.Value, v => row.Value = v);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "class", "vibe-btn vibe-btn--sm");
            // Appends a blank row; the re-render that follows the handler shows it as another pair
            // of inputs.
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _testArgs.Add(new Pair())));
            builder.AddMarkupContent(241, "＋ arg");
            builder.CloseElement();
            if (_testResult != null)
            {
                builder.OpenElement(242, "div");
                builder.AddAttribute(243, "class", "vibe-agentlog");
                builder.AddAttribute(244, "style", "margin-top:12px");
                builder.OpenElement(245, "div");
                builder.AddAttribute(246, "class", "vibe-agentlog__line");
                builder.AddContent(247, _testResult);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n            ");

            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "vibe-dialog__foot");
            builder.AddMarkupContent(251, "<span class=\"vibe-spacer\"></span>\r\n                ");
            builder.OpenElement(252, "button");
            builder.AddAttribute(253, "class", "vibe-btn");
            builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showTest = false));
            builder.AddContent(255, "Close");
            builder.CloseElement();
            builder.AddMarkupContent(256, "\r\n                ");
            builder.OpenElement(257, "button");
            builder.AddAttribute(258, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunTestAsync));
            // Also disabled while a save is running, because the flag is shared.
            builder.AddAttribute(260, "disabled", _busy);
            builder.AddContent(261, _busy ? "Calling…" : "Call");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void AddBoundValue(RenderTreeBuilder builder, int sequence, string value, Action<string> setter)
    {
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// The first render happens before this await completes, which is why _loading starts true.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// On failure the error is only logged and _services keeps its previous contents (empty on the
    /// first load). The finally block makes sure the page never stays stuck on "Loading…".
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try { _services = (await Catalog.ListAsync()).ToList(); }
        catch (Exception ex) { MauiProgram.LogToFile("Services load failed: " + ex.Message); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Clears all fields and any error on every open, because Cancel and the overlay only hide the
    /// dialog and leave the old values in place.
    /// </summary>
    private void OpenAdd()
    {
        _kind = "Http"; _name = _desc = _when = ""; _baseUrl = _path = _query = "";
        _authScheme = "none"; _authName = _secret = ""; _source = _provider = _model = _system = "";
        _addError = null; _showAdd = true;
    }

    private async Task SaveAsync()
    {
        // Repeats the Add button's disabled condition so that double clicks and blank names are
        // ignored here too.
        if (_busy || string.IsNullOrWhiteSpace(_name)) return;
        _busy = true; _addError = null;
        try
        {
            // The select only offers names that parse. Parsing happens inside the try, so an
            // unexpected value would surface as a "Couldn't save" message.
            var kind = Enum.Parse<ServiceKind>(_kind);
            var config = new Dictionary<string, string>();
            string secret = null;

            switch (kind)
            {
                case ServiceKind.Http:
                    // baseUrl is always stored, even when empty; path and query are stored only
                    // when they are not blank.
                    config["baseUrl"] = _baseUrl.Trim();
                    if (!string.IsNullOrWhiteSpace(_path)) config["path"] = _path.Trim();
                    if (!string.IsNullOrWhiteSpace(_query)) config["query"] = _query.Trim();
                    if (_authScheme != "none")
                    {
                        config["authScheme"] = _authScheme;
                        if (!string.IsNullOrWhiteSpace(_authName)) config["authName"] = _authName.Trim();
                        // The secret goes to AddAsync separately instead of into config, and a
                        // blank secret becomes null. With scheme "none", any leftover _secret text
                        // is ignored.
                        secret = string.IsNullOrWhiteSpace(_secret) ? null : _secret;
                    }
                    break;
                case ServiceKind.CSharp:
                    // The source is stored untrimmed. On a validation failure the method returns
                    // from inside the try; finally still clears _busy, and the dialog stays open
                    // showing the compiler message.
                    config["source"] = _source;
                    var (ok, msg) = CSharpServiceAdapter.Validate(_source);
                    if (!ok) { _addError = "C# didn't compile: " + msg; return; }
                    break;
                case ServiceKind.Llm:
                    // Each AI-model option is stored only when it is not blank, so an empty field
                    // means the key is absent rather than set to "".
                    if (!string.IsNullOrWhiteSpace(_provider)) config["provider"] = _provider.Trim();
                    if (!string.IsNullOrWhiteSpace(_model)) config["model"] = _model.Trim();
                    if (!string.IsNullOrWhiteSpace(_system)) config["system"] = _system.Trim();
                    break;
            }

            // Name, description and when-to-use are trimmed. HTTP services are marked ReadOnly,
            // and every other kind is marked Unknown.
            await Catalog.AddAsync(new ServiceDefinition
            {
                Name = _name.Trim(), Kind = kind, Description = _desc.Trim(), WhenToUse = _when.Trim(),
                Config = config, CreatedBy = "user",
                SideEffect = kind == ServiceKind.Http ? ServiceSideEffect.ReadOnly : ServiceSideEffect.Unknown
            }, secret);
            // The dialog closes before the reload; LoadAsync handles its own errors, so a failed
            // reload still leaves the save completed and the dialog closed. If AddAsync throws,
            // execution never reaches here and the dialog stays open with the error.
            _showAdd = false;
            await LoadAsync();
        }
        catch (Exception ex) { _addError = "Couldn't save: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Deletes by Id, then reloads. A failure is only written to the log file, and the card stays
    /// until the next successful load.
    /// </summary>
    private async Task DeleteAsync(ServiceDefinition s)
    {
        try { await Catalog.DeleteAsync(s.Id); await LoadAsync(); }
        catch (Exception ex) { MauiProgram.LogToFile("Service delete failed: " + ex.Message); }
    }

    /// <summary>
    /// Each open starts with one empty argument row and no previous result; _busy is left
    /// unchanged.
    /// </summary>
    private void OpenTest(ServiceDefinition s)
    {
        _testService = s; _testResult = null;
        _testArgs = new List<Pair> { new() };
        _showTest = true;
    }

    private async Task RunTestAsync()
    {
        // A click while a save or another call is running does nothing.
        if (_testService is null || _busy) return;
        _busy = true; _testResult = null;
        try
        {
            // Rows with a blank key are dropped, and values are passed as strings boxed to object.
            // Two rows with the same key, for example "city" twice, make ToDictionary throw; the
            // catch below shows that as "Error: …".
            var args = _testArgs.Where(a => !string.IsNullOrWhiteSpace(a.Key))
                .ToDictionary(a => a.Key, a => (object)a.Value);
            // The service is called by Name, not by Id.
            var r = await Catalog.CallAsync(_testService.Name, args);
            // The ?? binds tighter than ?:, so a successful call with null Output shows "(no
            // output)", while a failed call shows "Error: " followed by r.Error.
            _testResult = r.Ok ? r.Output ?? "(no output)" : "Error: " + r.Error;
        }
        catch (Exception ex) { _testResult = "Error: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Kinds without an entry here, including any added to the enum later, fall back to the member
    /// name from ToString.
    /// </summary>
    private static string KindLabel(ServiceKind k) => k switch
    {
        ServiceKind.Http => "🌐 HTTP APIs",
        ServiceKind.Llm => "🤖 AI models",
        ServiceKind.CSharp => "⚙️ C# functions",
        ServiceKind.Mcp => "🔌 MCP tools",
        ServiceKind.BuiltIn => "📦 Built-in",
        _ => k.ToString()
    };
}
