/*
 * Renders a settings page where the user picks which language model backs building and data chat:
 * a subscription CLI, a local Ollama model, or a cloud provider with a pasted key. It also holds a
 * team CRM URL and key and a read-only usage summary. OnInitializedAsync seeds the per-provider
 * key and model dictionaries, then loads saved provider settings, the active "vibe-builder"
 * preference and cost totals, and then loads the CRM values and probes the CLIs and Ollama.
 * Buttons funnel into SaveAsync, which stores the provider and points both the "vibe-builder" and
 * "vibe-data-chat" preferences at it, or into TestAsync, which asks the router to validate a
 * provider and model. Save and test results share one message slot tagged with the card that
 * produced them, while the CRM card keeps its own message and flags.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Sharing;
using Microsoft.Maui.Storage;
using Vibes.App.Services;

namespace Vibes.App.Components.Pages;

/// <summary>"Connect your AI" — pick an Ollama model, a cloud model, or paste an API key.
/// Saves the provider settings and the preference the chat/build paths read, then reports usage.</summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>The cloud providers a person can connect with just a key.</summary>
    private sealed record CloudProvider(string Name, string Display, string Emoji, string DefaultModel);

    /// <summary>A subscription-backed provider: common CLIs registered in the Registry that can use
    /// the person's paid plan instead of an API key.</summary>
    private sealed record SubscriptionProvider(string Name, string Display, string Emoji, string Hint)
    {
        /// <summary>
        /// Set by DetectSubscriptionsAsync from a connectivity test; it chooses between the
        /// detected pill with a Use this button and the not found pill with the install hint.
        /// </summary>
        public bool Available { get; set; }
    }

    /// <summary>
    /// Each Name is the provider slug handed to the settings store and router, and also the key
    /// into _keys, _models and the message slot; DefaultModel is used whenever the model box is
    /// left blank.
    /// </summary>
    private readonly CloudProvider[] _cloud =
    {
        new("OpenAI", "OpenAI", "🟢", "gpt-5-mini"),
        new("Claude", "Anthropic Claude", "🟣", "claude-haiku-4-5-20251001"),
        new("Gemini", "Google Gemini", "🔵", "gemini-2.5-flash")
    };

    /// <summary>
    /// Each Name is looked up in the provider registry, stored as the provider when chosen, and
    /// compared with _activeProvider to show the active pill.
    /// </summary>
    private readonly List<SubscriptionProvider> _subs = new()
    {
        new("ClaudeCode", "Claude Code", "🟣", "Install Claude Code and sign in, then Recheck."),
        new("CodexCli", "Codex CLI", "🟢", "Install the Codex CLI and sign in."),
        new("GeminiCli", "Gemini CLI", "🔵", "Install the Gemini CLI and sign in."),
    };

    /// <summary>
    /// Typed API keys per cloud Name; every cloud Name is seeded with null at startup, so the
    /// indexers in RenderCloud and SaveCloudAsync always find an entry.
    /// </summary>
    private readonly Dictionary<string, string?> _keys = new();
    /// <summary>
    /// Typed model overrides per cloud Name, filled from saved settings; a blank entry means Model
    /// falls back to the provider's DefaultModel.
    /// </summary>
    private readonly Dictionary<string, string?> _models = new();
    /// <summary>
    /// Cloud names with a stored non-blank key, shown with the connected pill; matching ignores
    /// case, unlike the exact comparisons used for the active pill.
    /// </summary>
    private readonly HashSet<string> _saved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Models the Ollama provider reported; when empty, the card shows a free-text box instead of a
    /// drop-down.
    /// </summary>
    private List<string> _ollamaModels = new();
    /// <summary>
    /// Used until saved Ollama settings or detection replace it.
    /// </summary>
    private string _ollamaModel = "qwen2.5:7b";
    /// <summary>
    /// _busy disables every Connect and Use this button during any save, _testing disables every
    /// Test button, _detecting drives the Recheck label, and _ok picks the alert colour for the
    /// shared message.
    /// </summary>
    private bool _ollamaRunning, _detecting, _busy, _testing, _ok;
    /// <summary>
    /// One shared result slot: _message is shown only on the card whose name equals _resultFor, so
    /// a new save or test replaces the previous card's message.
    /// </summary>
    private string? _message, _resultFor;
    /// <summary>
    /// Mirrors the saved "vibe-builder" preference; null means nothing is configured and switches
    /// the banner to its fallback text.
    /// </summary>
    private string? _activeProvider, _activeModel;
    /// <summary>
    /// Usage totals are read once from the router's cost summary during initialisation and not
    /// refreshed afterwards.
    /// </summary>
    private int _requests;
    private long _tokens;
    private decimal _cost;

    /// <summary>
    /// Used only to create the HttpClient for the CRM ping.
    /// </summary>
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = null!;
    /// <summary>
    /// Resolves subscription CLIs and Ollama by name for detection.
    /// </summary>
    [Inject] private ILlmProviderRegistry Registry { get; set; } = null!;
    /// <summary>
    /// Supplies usage totals and validates a provider and model pair for the Test buttons.
    /// </summary>
    [Inject] private ILlmRouter Router { get; set; } = null!;
    [Inject] private ILlmSettingsProvider SettingsProvider { get; set; } = null!;

    // Team SwarmCRM connection (paste-an-API-key).
    private string? _crmUrl, _crmKey, _crmMessage;
    /// <summary>
    /// _crmConfigured shows the connected pill once both values are found in storage or after a
    /// successful save; _crmOk colours _crmMessage; the busy and testing flags disable Save and
    /// Test connection.
    /// </summary>
    private bool _crmConfigured, _crmBusy, _crmTesting, _crmOk;

    /// <summary>
    /// Sections render in a fixed order inside one wrapper div; sequence numbers are grouped by
    /// hundreds per section and must stay literal constants per call site, because Blazor's diffing
    /// matches elements by them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-page vibe-page--narrow");
        builder.AddMarkupContent(2, "<header class=\"vibe-hero\"><div class=\"vibe-hero__text\"><h1>Settings</h1>\n            <p class=\"vibe-muted\">Pick where Vibes runs its AI. Agents need a tool-use-capable model — a subscription, a cloud key, or a modern local model.</p></div></header>\n\n    ");
        RenderActive(builder);
        RenderSubscriptions(builder);
        RenderOllama(builder);
        RenderCloud(builder);
        RenderCrm(builder);
        RenderUsage(builder);
        builder.CloseElement();
    }

    /// <summary>The "Now using" banner.</summary>
    private void RenderActive(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "vibe-active");

        builder.OpenElement(12, "div");
        // The extra modifier class marks the dot as off when no provider is active.
        builder.AddAttribute(13, "class", "vibe-active__dot " + (_activeProvider is null ? "vibe-active__dot--off" : ""));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "div");
        builder.OpenElement(16, "strong");
        builder.AddContent(17, "Now using: ");
        // Friendly passes unknown slugs through, so an active "Ollama" with model "qwen2.5:7b"
        // renders as "Ollama · qwen2.5:7b".
        builder.AddContent(18, _activeProvider is null ? "Nothing configured" : Friendly(_activeProvider) + " · " + _activeModel);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n            ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "vibe-muted");
        // The explanatory line differs depending on whether any provider has been chosen yet.
        if (_activeProvider is null)
        {
            builder.AddContent(22, "With nothing set up, Vibes tries a local ");
            builder.AddMarkupContent(23, "<b>Ollama</b> model; building falls back to an offline designer if none is reachable, and ");
            builder.AddMarkupContent(24, "<b>agents won't run</b> until a tool-capable model is connected.");
        }
        else
        {
            builder.AddContent(25, "Builds and agents route through ");
            builder.AddContent(26, Friendly(_activeProvider));
            builder.AddContent(27, ".");
        }
        builder.CloseElement();

        // Closes the text column, then the outer banner div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One card per subscription CLI.</summary>
    private void RenderSubscriptions(RenderTreeBuilder builder)
    {
        // Skips the section heading when there are no subscription entries.
        if (_subs.Count == 0) return;

        builder.AddMarkupContent(100, "<h2 class=\"vibe-section-h\">Use my subscription (no API key, best models)</h2>");
        // Sequence numbers repeat on every pass, which Blazor accepts inside loops; the click
        // lambda captures the per-iteration sub, so each button saves its own provider.
        foreach (var sub in _subs)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "vibe-settings-card");

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "vibe-provider__head");
            builder.OpenElement(105, "div");
            builder.OpenElement(106, "strong");
            builder.AddContent(107, sub.Emoji);
            builder.AddContent(108, " ");
            builder.AddContent(109, sub.Display);
            builder.CloseElement();
            if (sub.Available)
                builder.AddMarkupContent(110, "<span class=\"vibe-pill vibe-bool--yes\">detected</span>");
            else
                builder.AddMarkupContent(111, "<span class=\"vibe-pill\">not found</span>");
            // Exact, case-sensitive match against the slug stored by the last save or loaded
            // preference.
            if (_activeProvider == sub.Name)
                builder.AddMarkupContent(112, "<span class=\"vibe-pill vibe-bool--yes\">active</span>");
            builder.CloseElement();

            // The Use this button sits inside the header row and is offered only when the CLI
            // answered its connectivity test.
            if (sub.Available)
            {
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "class", "vibe-btn vibe-btn--sm vibe-btn--primary");
                builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseSubscription(sub)));
                builder.AddAttribute(116, "disabled", _busy);
                builder.AddContent(117, "Use this");
                builder.CloseElement();
            }
            builder.CloseElement();

            // The install hint appears only while the CLI is not detected.
            if (!sub.Available)
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "vibe-muted");
                builder.AddContent(120, sub.Hint);
                builder.CloseElement();
            }

            // Msg returns null unless this card produced the latest save or test result, in which
            // case nothing is added.
            builder.AddContent(121, Msg(sub.Name));
            builder.CloseElement();
        }
    }

    /// <summary>The local Ollama card.</summary>
    private void RenderOllama(RenderTreeBuilder builder)
    {
        // Ollama's card, keyed "Ollama" for the shared message slot.
        builder.AddMarkupContent(200, "<h2 class=\"vibe-section-h\">Local (free, private)</h2>\n    ");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "vibe-settings-card");

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "vibe-provider__head");
        builder.OpenElement(205, "div");
        builder.AddMarkupContent(206, "<strong>🦙 Ollama</strong>");
        if (_activeProvider == "Ollama")
            builder.AddMarkupContent(207, "<span class=\"vibe-pill vibe-bool--yes\">active</span>");
        builder.CloseElement();
        builder.AddMarkupContent(208, "\n            ");
        builder.OpenElement(209, "button");
        builder.AddAttribute(210, "class", "vibe-btn vibe-btn--sm");
        // Recheck re-runs detection and disables itself while _detecting is set.
        builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectOllamaAsync));
        builder.AddAttribute(212, "disabled", _detecting);
        builder.AddContent(213, _detecting ? "Checking…" : "Recheck");
        builder.CloseElement();
        builder.CloseElement();

        // _ollamaRunning is true only when the registry returned an Ollama provider and listing
        // its models did not throw.
        if (_ollamaRunning)
        {
            builder.AddMarkupContent(214, "<label class=\"vibe-field__label\">Model (changes save automatically)</label>");
            // A drop-down is shown only when models were listed; otherwise the user types a model
            // name.
            if (_ollamaModels.Count > 0)
            {
                builder.OpenElement(215, "select");
                builder.AddAttribute(216, "class", "vibe-input");
                // FormatValue, CreateBinder seeded with the current value and
                // SetUpdatesAttributeName together form a two-way binding; the change handler
                // stores the choice and saves it at once.
                builder.AddAttribute(217, "value", BindConverter.FormatValue(_ollamaModel));
                builder.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(OnOllamaModelChanged), _ollamaModel));
                builder.SetUpdatesAttributeName("value");
                foreach (var model in _ollamaModels)
                {
                    builder.OpenElement(219, "option");
                    builder.AddAttribute(220, "value", model);
                    builder.AddContent(221, model);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // The free-text box uses the same binding, so a typed name is saved as soon as the
                // input fires change.
                builder.OpenElement(222, "input");
                builder.AddAttribute(223, "class", "vibe-input");
                builder.AddAttribute(224, "placeholder", "e.g. qwen2.5:7b");
                builder.AddAttribute(225, "value", BindConverter.FormatValue(_ollamaModel));
                builder.AddAttribute(226, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(OnOllamaModelChanged), _ollamaModel));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.AddMarkupContent(227, "<div class=\"vibe-field__help\">For agents, pick a tool-use model: <span class=\"vibe-mono\">qwen2.5:7b</span>, <span class=\"vibe-mono\">qwen3:8b</span>, <span class=\"vibe-mono\">llama3.1:8b</span> or larger. Vision-only or tiny models can't drive agents.</div>\n            ");
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "vibe-settings-card__actions");
            builder.OpenElement(230, "button");
            builder.AddAttribute(231, "class", "vibe-btn");
            // Test validates whatever _ollamaModel holds at click time.
            builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestOllama));
            builder.AddAttribute(233, "disabled", _testing);
            builder.AddContent(234, "Test");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Shown when no Ollama provider is registered or the model listing threw.
            builder.AddMarkupContent(235, "<div class=\"vibe-muted\">Not detected. Install from <span class=\"vibe-mono\">ollama.com</span>, run it, pull a tool-capable model (e.g. <span class=\"vibe-mono\">ollama pull qwen2.5:7b</span>), then Recheck.</div>");
        }

        builder.AddContent(236, Msg("Ollama"));
        builder.CloseElement();
        builder.AddMarkupContent(237, "\n\n    ");
    }

    /// <summary>One card per key-based cloud provider.</summary>
    private void RenderCloud(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(300, "<h2 class=\"vibe-section-h\">Cloud (best quality — needs an API key)</h2>");
        // Each card's lambdas capture the per-iteration p, so each card reads and writes its own
        // dictionary entries.
        foreach (var p in _cloud)
        {
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "vibe-settings-card");

            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "vibe-provider__head");
            builder.OpenElement(305, "div");
            builder.OpenElement(306, "strong");
            builder.AddContent(307, p.Emoji);
            builder.AddContent(308, " ");
            builder.AddContent(309, p.Display);
            builder.CloseElement();
            // The connected pill comes from _saved, which tracks stored keys, not the text in the
            // key box.
            if (_saved.Contains(p.Name))
                builder.AddMarkupContent(310, "<span class=\"vibe-pill vibe-bool--yes\">connected</span>");
            if (_activeProvider == p.Name)
                builder.AddMarkupContent(311, "<span class=\"vibe-pill vibe-bool--yes\">active</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(312, "\n            ");

            builder.AddMarkupContent(313, "<label class=\"vibe-field__label\">API key</label>\n            ");
            builder.OpenElement(314, "input");
            builder.AddAttribute(315, "class", "vibe-input");
            builder.AddAttribute(316, "type", "password");
            builder.AddAttribute(317, "placeholder", "Paste your " + p.Display + " key");
            // OnInitializedAsync seeds every cloud Name before its first await, so these lookups
            // find their keys already on the first render.
            builder.AddAttribute(318, "value", BindConverter.FormatValue(_keys[p.Name]));
            // The binder only writes the typed key into _keys; nothing is stored until Connect is
            // clicked.
            builder.AddAttribute(319, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(value => _keys[p.Name] = value), _keys[p.Name]));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(320, "\n            ");

            builder.AddMarkupContent(321, "<label class=\"vibe-field__label\">Model (optional)</label>\n            ");
            builder.OpenElement(322, "input");
            builder.AddAttribute(323, "class", "vibe-input");
            builder.AddAttribute(324, "placeholder", p.DefaultModel);
            builder.AddAttribute(325, "value", BindConverter.FormatValue(_models[p.Name]));
            builder.AddAttribute(326, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(value => _models[p.Name] = value), _models[p.Name]));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(327, "\n            ");

            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "vibe-settings-card__actions");
            builder.OpenElement(330, "button");
            builder.AddAttribute(331, "class", "vibe-btn vibe-btn--primary");
            // Connect checks the key, then saves this provider and makes it active for both
            // builder and data chat.
            builder.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveCloudAsync(p)));
            builder.AddAttribute(333, "disabled", _busy);
            builder.AddContent(334, "Connect");
            builder.CloseElement();
            builder.AddMarkupContent(335, "\n                ");
            builder.OpenElement(336, "button");
            builder.AddAttribute(337, "class", "vibe-btn");
            // Model(p) is evaluated at click time; only the provider name and model are passed, so
            // a typed key that hasn't been connected is not part of the test.
            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestAsync(p.Name, Model(p))));
            builder.AddAttribute(339, "disabled", _testing);
            builder.AddContent(340, "Test");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(341, "\n            ");

            builder.AddContent(342, Msg(p.Name));
            builder.CloseElement();
        }
    }

    /// <summary>The team CRM connection card.</summary>
    private void RenderCrm(RenderTreeBuilder builder)
    {
        // The CRM card keeps its own message and flags rather than using the shared slot.
        builder.AddMarkupContent(400, "<h2 class=\"vibe-section-h\">Connect to SwarmCRM</h2>\n    ");
        builder.OpenElement(401, "div");
        builder.AddAttribute(402, "class", "vibe-settings-card");

        builder.OpenElement(403, "div");
        builder.AddAttribute(404, "class", "vibe-provider__head");
        builder.OpenElement(405, "div");
        builder.AddMarkupContent(406, "<strong>🗂\uFE0F Team SwarmCRM</strong>");
        // The connected pill reflects _crmConfigured, set from storage at load or by a successful
        // save.
        if (_crmConfigured)
            builder.AddMarkupContent(407, "<span class=\"vibe-pill vibe-bool--yes\">connected</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(408, "\n        ");

        builder.AddMarkupContent(409, "<div class=\"vibe-muted\">Read your team's CRM data inside the apps you build. Mint a Vibes API key in your CRM's Vibes area, then paste it here once.</div>\n        ");
        builder.AddMarkupContent(410, "<label class=\"vibe-field__label\">CRM URL</label>\n        ");
        builder.OpenElement(411, "input");
        builder.AddAttribute(412, "class", "vibe-input");
        builder.AddAttribute(413, "placeholder", "https://team.crm.example");
        builder.AddAttribute(414, "value", BindConverter.FormatValue(_crmUrl));
        // The URL and key binders only update the fields; storage is written by SaveCrmAsync.
        builder.AddAttribute(415, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(value => _crmUrl = value), _crmUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(416, "\n        ");

        builder.AddMarkupContent(417, "<label class=\"vibe-field__label\">Vibes API key</label>\n        ");
        builder.OpenElement(418, "input");
        builder.AddAttribute(419, "class", "vibe-input");
        builder.AddAttribute(420, "type", "password");
        builder.AddAttribute(421, "placeholder", "vk_…");
        builder.AddAttribute(422, "value", BindConverter.FormatValue(_crmKey));
        builder.AddAttribute(423, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(value => _crmKey = value), _crmKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(424, "\n        ");

        builder.OpenElement(425, "div");
        builder.AddAttribute(426, "class", "vibe-settings-card__actions");
        builder.OpenElement(427, "button");
        builder.AddAttribute(428, "class", "vibe-btn vibe-btn--primary");
        // Save writes the trimmed URL and key to device storage.
        builder.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCrmAsync));
        builder.AddAttribute(430, "disabled", _crmBusy);
        builder.AddContent(431, "Save");
        builder.CloseElement();
        builder.AddMarkupContent(432, "\n            ");
        builder.OpenElement(433, "button");
        builder.AddAttribute(434, "class", "vibe-btn");
        // Test connection pings with the current field values, saved or not.
        builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestCrmAsync));
        builder.AddAttribute(436, "disabled", _crmTesting);
        builder.AddContent(437, "Test connection");
        builder.CloseElement();
        builder.CloseElement();

        // The CRM alert appears whenever a CRM message exists, independent of the other cards'
        // shared slot.
        if (_crmMessage is not null)
        {
            builder.OpenElement(438, "div");
            builder.AddAttribute(439, "class", "vibe-alert " + (_crmOk ? "vibe-alert--ok" : "vibe-alert--error"));
            builder.AddAttribute(440, "style", "margin-top:10px");
            builder.AddContent(441, _crmMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(442, "\n\n    ");
    }

    /// <summary>The usage totals card.</summary>
    private void RenderUsage(RenderTreeBuilder builder)
    {
        // Displays the totals captured during initialisation.
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "vibe-settings-card");
        builder.AddMarkupContent(502, "<h2>Usage</h2>\n        ");
        builder.OpenElement(503, "div");
        builder.AddAttribute(504, "class", "vibe-usage");

        builder.OpenElement(505, "div");
        builder.OpenElement(506, "span");
        builder.AddAttribute(507, "class", "vibe-usage__num");
        builder.AddContent(508, _requests);
        builder.CloseElement();
        builder.AddMarkupContent(509, "<span class=\"vibe-usage__lbl\">requests</span>");
        builder.CloseElement();
        builder.AddMarkupContent(510, "\n            ");

        builder.OpenElement(511, "div");
        builder.OpenElement(512, "span");
        builder.AddAttribute(513, "class", "vibe-usage__num");
        builder.AddContent(514, _tokens);
        builder.CloseElement();
        builder.AddMarkupContent(515, "<span class=\"vibe-usage__lbl\">tokens</span>");
        builder.CloseElement();
        builder.AddMarkupContent(516, "\n            ");

        builder.OpenElement(517, "div");
        builder.OpenElement(518, "span");
        builder.AddAttribute(519, "class", "vibe-usage__num");
        // "C" formats with the current culture's currency, so 1.5m shows as "$1.50" under en-US.
        builder.AddContent(520, _cost.ToString("C"));
        builder.CloseElement();
        builder.AddMarkupContent(521, "<span class=\"vibe-usage__lbl\">est. cost</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Picking an Ollama model saves it straight away.</summary>
    private Task OnOllamaModelChanged(string? value)
    {
        // Stores the picked model and saves it immediately as the local provider, making Ollama
        // active.
        _ollamaModel = value!;
        return SaveOllamaQuiet();
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs before the first await, so the dictionaries are complete before the first render
        // reads them.
        foreach (var p in _cloud) { _keys[p.Name] = null; _models[p.Name] = null; }

        try
        {
            // Each stored provider may mark a cloud key as connected, restore a cloud model
            // override, or restore the Ollama model.
            foreach (var s in await SettingsProvider.GetAllProviderSettingsAsync())
            {
                // Only a non-blank stored key counts as connected.
                if (!string.IsNullOrWhiteSpace(s.ApiKey)) _saved.Add(s.ProviderName);
                // Only cloud names seeded in _models are filled; settings for Ollama or
                // subscription slugs are not added here.
                if (_models.ContainsKey(s.ProviderName)) _models[s.ProviderName] = s.DefaultModel;
                // A non-blank stored Ollama model replaces the built-in qwen2.5:7b fallback.
                if (s.ProviderName.Equals("Ollama", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(s.DefaultModel))
                    _ollamaModel = s.DefaultModel!;
            }

            // The banner reads only the "vibe-builder" preference; SaveAsync writes that and
            // "vibe-data-chat" together.
            var pref = await SettingsProvider.GetFunctionPreferenceAsync("vibe-builder");
            if (pref is not null) { _activeProvider = pref.PreferredProvider; _activeModel = pref.PreferredModel; }

            // Usage totals come from the router's cost summary.
            var usage = await Router.GetCostSummaryAsync();
            _requests = usage.TotalRequests;
            _tokens = usage.TotalTokens;
            _cost = usage.TotalCost;
        }
        catch (Exception ex) { MauiProgram.LogToFile($"Settings load failed: {ex.Message}"); }

        // CRM load and the two detection passes sit outside the try, so they run even when loading
        // settings failed; the detection calls re-render as they finish.
        await LoadCrmAsync();
        await DetectSubscriptionsAsync();
        await DetectOllamaAsync();
    }

    /// <summary>
    /// Reads the CRM URL from Preferences (empty when absent) and the key from SecureStorage;
    /// configured requires both to be non-blank.
    /// </summary>
    private async Task LoadCrmAsync()
    {
        try
        {
            _crmUrl = Preferences.Default.Get(VibesCrmConnection.BaseUrlKey, string.Empty);
            _crmKey = await SecureStorage.Default.GetAsync(VibesCrmConnection.ApiKeyKey);
            _crmConfigured = !string.IsNullOrWhiteSpace(_crmUrl) && !string.IsNullOrWhiteSpace(_crmKey);
        }
        catch (Exception ex) { MauiProgram.LogToFile($"CRM settings load failed: {ex.Message}"); }
    }

    /// <summary>
    /// Validates and stores the CRM connection; the URL goes to Preferences and the key to
    /// SecureStorage.
    /// </summary>
    private async Task SaveCrmAsync()
    {
        _crmBusy = true;
        _crmMessage = null;
        try
        {
            // Null fields become empty and surrounding whitespace is dropped before checking and
            // storing.
            var url = (_crmUrl ?? "").Trim();
            var key = (_crmKey ?? "").Trim();
            // Both values are required; the early return still runs the finally block, so _crmBusy
            // is cleared.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key))
            {
                _crmOk = false;
                _crmMessage = "Enter both the CRM URL and your API key.";
                return;
            }
            // The URL is written before the key; if the key write throws, the catch reports the
            // failure.
            Preferences.Default.Set(VibesCrmConnection.BaseUrlKey, url);
            await SecureStorage.Default.SetAsync(VibesCrmConnection.ApiKeyKey, key);
            // Only a successful save sets configured; this method never clears it.
            _crmConfigured = true;
            _crmOk = true;
            _crmMessage = "Saved. Apps you build can now read your CRM data.";
        }
        catch (Exception ex)
        {
            _crmOk = false;
            _crmMessage = "Couldn't save.";
            MauiProgram.LogToFile($"CRM settings save failed: {ex}");
        }
        finally { _crmBusy = false; }
    }

    /// <summary>
    /// Pings the CRM with the trimmed field values, so a connection can be tried before it is
    /// saved.
    /// </summary>
    private async Task TestCrmAsync()
    {
        _crmTesting = true;
        _crmMessage = null;
        try
        {
            // A fresh CrmDataClient per test, built on a client from the injected factory.
            var client = new CrmDataClient(HttpFactory.CreateClient());
            var ping = await client.PingAsync((_crmUrl ?? "").Trim(), (_crmKey ?? "").Trim());
            if (ping.Ok)
            {
                _crmOk = true;
                // Example: User "u1" with scopes ["read", "write"] gives "Connected as u1 ·
                // scopes: read, write 🎉"; with no scopes the suffix is empty.
                var scopes = ping.Scopes.Count > 0 ? $" · scopes: {string.Join(", ", ping.Scopes)}" : "";
                _crmMessage = $"Connected as {ping.User ?? "your account"}{scopes} 🎉";
            }
            else
            {
                _crmOk = false;
                // Falls back to a generic message when the ping reports no error text.
                _crmMessage = ping.Error ?? "Couldn't reach your CRM.";
            }
        }
        catch (Exception ex)
        {
            _crmOk = false;
            _crmMessage = "Test failed.";
            MauiProgram.LogToFile($"CRM test failed: {ex.Message}");
        }
        finally { _crmTesting = false; }
    }

    /// <summary>Check which subscription CLIs are reachable.</summary>
    private async Task DetectSubscriptionsAsync()
    {
        // Probes each CLI in turn; when the registry has no provider for a name, Available keeps
        // its current value, and a thrown exception sets it false.
        foreach (var s in _subs)
        {
            try
            {
                var provider = Registry.GetProvider(s.Name);
                if (provider is not null)
                {
                    // Only the success flag is used; the second tuple element is ignored.
                    var (ok, _) = await provider.TestConnectivityAsync();
                    s.Available = ok;
                }
            }
            catch { s.Available = false; }
        }

        // One re-render after all probes finish, since this runs after the first render.
        StateHasChanged();
    }

    /// <summary>Ask the Ollama provider which models are pulled.</summary>
    private async Task DetectOllamaAsync()
    {
        // The flag is set and rendered before awaiting so the button shows "Checking…" and stays
        // disabled.
        _detecting = true;
        StateHasChanged();

        try
        {
            // Without a registered Ollama provider the card shows the not-detected text.
            var provider = Registry.GetProvider("Ollama");
            if (provider is not null)
            {
                var models = await provider.GetAvailableModelsAsync();
                // A null listing is treated as no models, which switches the card to the free-text
                // input.
                _ollamaModels = models ?? new List<string>();
                _ollamaRunning = true;
                // Example: saved model "llama3.1:8b" with pulled ["qwen3:8b", "qwen2.5:7b"]
                // switches the selection to "qwen3:8b"; the change is not saved here.
                if (_ollamaModels.Count > 0 && !_ollamaModels.Contains(_ollamaModel))
                    _ollamaModel = _ollamaModels[0]; // default to one that's actually pulled
            }
            else
            {
                // A missing provider hides the model controls but keeps the last model list.
                _ollamaRunning = false;
            }
        }
        catch
        {
            // Any failure while listing counts as not running and clears the list.
            _ollamaRunning = false;
            _ollamaModels = new List<string>();
        }
        finally
        {
            // Runs on success and failure alike so the Recheck button is re-enabled.
            _detecting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Subscriptions are stored with the model name "default" and no API key.
    /// </summary>
    private async Task UseSubscription(SubscriptionProvider sub) =>
        await SaveAsync(sub.Name, "default", null, isLocal: false, sub.Name, sub.Display);

    /// <summary>
    /// Local save; SaveAsync drops the key for local providers, and the message goes to the Ollama
    /// card.
    /// </summary>
    private async Task SaveOllamaQuiet() =>
        await SaveAsync("Ollama", _ollamaModel, null, isLocal: true, "Ollama", "Ollama");

    /// <summary>
    /// Tests the currently selected Ollama model.
    /// </summary>
    private async Task TestOllama() => await TestAsync("Ollama", _ollamaModel);

    /// <summary>
    /// Refuses to save a cloud provider without a key, posting the prompt to that card's message
    /// slot instead.
    /// </summary>
    private Task SaveCloudAsync(CloudProvider p)
    {
        // A null, empty or whitespace-only key stops here without calling the settings store.
        if (string.IsNullOrWhiteSpace(_keys[p.Name]))
        {
            _ok = false;
            _message = $"Paste your {p.Display} API key first.";
            _resultFor = p.Name;
            return Task.CompletedTask;
        }
        // The key is trimmed before storing; the model comes from Model(p).
        return SaveAsync(p.Name, Model(p), _keys[p.Name]!.Trim(), isLocal: false, p.Name, p.Display);
    }

    /// <summary>
    /// Example: a blank or whitespace model box returns the DefaultModel; " gpt-5-mini " is trimmed
    /// to "gpt-5-mini".
    /// </summary>
    private string Model(CloudProvider p) =>
        !string.IsNullOrWhiteSpace(_models[p.Name]) ? _models[p.Name]!.Trim() : p.DefaultModel;

    /// <summary>
    /// Stores the provider settings, then both function preferences, then updates the banner and
    /// message; card picks which card shows the result and friendly is only used in the text.
    /// </summary>
    private async Task SaveAsync(string provider, string model, string? apiKey, bool isLocal, string card, string friendly)
    {
        _busy = true;
        _message = null;
        // Set before the awaits so the result lands on the card that started the save.
        _resultFor = card;
        try
        {
            // The provider is stored enabled, with its model and a flag saying whether it is
            // local.
            await SettingsProvider.SaveProviderAsync(new LlmProviderSettings
            {
                ProviderName = provider,
                ApiKey = isLocal ? null : apiKey, // local models don't need (and shouldn't store) a key
                DefaultModel = model,
                IsEnabled = true,
                IsLocalProvider = isLocal
            });

            // Vibes' builder, and its data chat, both (re)use this — one button switches everything.
            await SettingsProvider.SetFunctionPreferenceAsync(new LlmFunctionPreference
            {
                FunctionType = "vibe-builder",
                PreferredProvider = provider,
                PreferredModel = model,
                IsEnabled = true
            });
            await SettingsProvider.SetFunctionPreferenceAsync(new LlmFunctionPreference
            {
                FunctionType = "vibe-data-chat",
                PreferredProvider = provider,
                PreferredModel = model,
                IsEnabled = true
            });

            // Banner state changes only after all three writes succeed; any exception jumps to the
            // catch and leaves it as it was.
            _activeProvider = provider;
            _activeModel = model;
            // Only key-backed saves mark a provider connected, so subscription and Ollama saves
            // never add to _saved.
            if (!isLocal && !string.IsNullOrEmpty(apiKey)) _saved.Add(provider);
            _ok = true;
            _message = $"Saved. Vibes will use {friendly} ({model}).";
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Couldn't save.";
            MauiProgram.LogToFile($"Settings save failed: {ex}");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Tagging the result with the provider name works because each tested card's key equals its
    /// provider slug.
    /// </summary>
    private async Task TestAsync(string provider, string model)
    {
        _testing = true;
        _message = null;
        _resultFor = provider;
        try
        {
            // The router returns a success flag and an error text, and the text is shown only on
            // failure.
            var (ok, error) = await Router.ValidateModelAsync(provider, model);
            _ok = ok;
            _message = ok ? $"{Friendly(provider)} ({model}) works! 🎉" : $"Couldn't reach it: {error}";
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Test failed.";
            MauiProgram.LogToFile($"Settings test failed: {ex.Message}");
        }
        finally { _testing = false; }
    }

    /// <summary>
    /// Builds the alert for a card only when it owns the current message; otherwise returns null so
    /// AddContent renders nothing.
    /// </summary>
    private RenderFragment? Msg(string forCard)
    {
        // Both conditions are needed: a matching card with a cleared message shows nothing, which
        // hides old results while a new save or test is running.
        if (_resultFor != forCard || _message is null) return null;

        // The fragment reads _ok and _message when it is rendered, and uses its own 600-range
        // sequence numbers because it is a separate fragment.
        return builder =>
        {
            builder.OpenElement(600, "div");
            builder.AddAttribute(601, "class", "vibe-alert " + (_ok ? "vibe-alert--ok" : "vibe-alert--error"));
            builder.AddAttribute(602, "style", "margin-top:10px");
            builder.AddContent(603, _message);
            builder.CloseElement();
            builder.AddMarkupContent(604, "\n");
        };
    }

    /// <summary>A short human label for a provider slug.</summary>
    private static string? Friendly(string? provider) => provider switch
    {
        "ClaudeCode" => "Claude Code",
        "CodexCli" => "Codex CLI",
        "GeminiCli" => "Gemini CLI",
        "Claude" => "Anthropic Claude",
        "Gemini" => "Google Gemini",
        _ => provider
    };
}
