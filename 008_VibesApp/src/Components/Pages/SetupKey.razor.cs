/*
 * Renders a routed setup page where the user picks one of three cloud providers, pastes an API key
 * and may override the model name. Clicking Connect awaits
 * VibesApiKeyGate.ConnectCloudProviderAsync with the settings provider, then asks the injected
 * router to validate the chosen model. On success the page navigates to the root; otherwise it
 * shows an error alert. If saving succeeded but validation did not, it also shows a "Continue
 * anyway" button. The render tree reads the private state fields, and the click handlers change
 * them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;
using Vibes.App.Services.Llm;

namespace Vibes.App.Components.Pages;

/// <summary>First-run setup: pick a cloud provider and paste a key.</summary>
[Route("/setup")]
public class SetupKey : ComponentBase
{
    private const string HeroMarkup =
        "<header class=\"vibe-hero\"><div class=\"vibe-hero__text\"><h1>✨ Welcome to Vibes</h1>\r\n" +
        "            <p class=\"vibe-muted\">\r\n" +
        "                Vibes builds little apps from plain-English descriptions using an AI model.\r\n" +
        "                On this device that needs a cloud provider, so paste an API key from one of\r\n" +
        "                these to get started. You can change it any time in Settings.\r\n" +
        "            </p></div></header>\r\n\r\n    ";

    /// <summary>
    /// The first entry is the initial selection; each DefaultModel is used whenever the model box
    /// is left blank.
    /// </summary>
    private readonly CloudProvider[] _providers =
    {
        new("OpenAI", "OpenAI", "🟢", "gpt-5-mini"),
        new("Claude", "Anthropic Claude", "🟣", "claude-haiku-4-5-20251001"),
        new("Gemini", "Google Gemini", "🔵", "gemini-2.5-flash"),
    };

    /// <summary>
    /// Assigned in the constructor because a field initializer cannot read the instance field
    /// _providers.
    /// </summary>
    private CloudProvider _selected;
    private string? _apiKey;
    private string? _model;
    private string? _message;
    /// <summary>
    /// Set only while ConnectAsync runs; it disables every button and switches the Connect label.
    /// </summary>
    private bool _busy;
    private bool _ok;
    /// <summary>
    /// Becomes true once ConnectAsync's save call has returned, even if verification later fails or
    /// throws; it controls whether "Continue anyway" appears.
    /// </summary>
    private bool _savedButUnverified;

    public SetupKey()
    {
        _selected = _providers[0];
    }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ILlmRouter Router { get; set; } = null!;
    [Inject] private ILlmSettingsProvider SettingsProvider { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match elements across
    /// renders; the provider loop reuses 8–14 for every button.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-page vibe-page--narrow vibe-setup");
        builder.AddMarkupContent(2, HeroMarkup);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vibe-settings-card");
        builder.AddMarkupContent(5, "<label class=\"vibe-field__label\">Provider</label>\r\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vibe-setup__providers");
        foreach (var p in _providers)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "vibe-btn " + (_selected == p ? "vibe-btn--primary" : ""));
            // The lambda captures the loop variable p, so each button selects its own provider.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(p)));
            builder.AddAttribute(11, "disabled", _busy);
            builder.AddContent(12, p.Emoji);
            builder.AddContent(13, " ");
            builder.AddContent(14, p.Display);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n        ");

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "vibe-field__label");
        builder.AddContent(18, _selected.Display);
        builder.AddContent(19, " API key");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");

        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "class", "vibe-input");
        builder.AddAttribute(23, "type", "password");
        builder.AddAttribute(24, "placeholder", "Paste your " + _selected.Display + " key");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_apiKey));
        // Binding on oninput updates _apiKey on every keystroke, so the Connect button enables as
        // soon as non-whitespace text is typed.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => _apiKey = value, _apiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");
        builder.AddMarkupContent(28, "<div class=\"vibe-field__help\">Keys are stored only on this device.</div>\r\n\r\n        ");
        builder.AddMarkupContent(29, "<label class=\"vibe-field__label\">Model (optional)</label>\r\n        ");

        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "class", "vibe-input");
        builder.AddAttribute(32, "placeholder", _selected.DefaultModel);
        builder.AddAttribute(33, "value", BindConverter.FormatValue(_model));
        // Unlike the key, the model binds on change, so _model updates only when the input
        // commits, such as on blur.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => _model = value, _model));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n\r\n        ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "vibe-settings-card__actions");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectAsync));
        // A key of only spaces keeps Connect disabled, matching the early return in ConnectAsync.
        builder.AddAttribute(41, "disabled", _busy || string.IsNullOrWhiteSpace(_apiKey));
        builder.AddContent(42, _busy ? "Checking…" : "Connect");
        builder.CloseElement();
        if (_savedButUnverified)
        {
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "vibe-btn");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAnyway));
            builder.AddAttribute(46, "disabled", _busy);
            builder.AddContent(47, "Continue anyway");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_message != null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "vibe-alert " + (_ok ? "vibe-alert--ok" : "vibe-alert--error"));
            builder.AddAttribute(50, "style", "margin-top:10px");
            builder.AddContent(51, _message);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The typed key and model are kept when switching providers; only the alert and "Continue
    /// anyway" are cleared.
    /// </summary>
    private void Select(CloudProvider p)
    {
        _selected = p;
        _message = null;
        _savedButUnverified = false;
    }

    /// <summary>
    /// Falls back on null or whitespace: with Claude selected and the box empty this yields
    /// "claude-haiku-4-5-20251001", while " x " becomes "x".
    /// </summary>
    private string Model => string.IsNullOrWhiteSpace(_model) ? _selected.DefaultModel : _model!.Trim();

    /// <summary>
    /// The same Model value is passed to both the save and the validation calls, so both use the
    /// identical trimmed name.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(_apiKey)) return;
        _busy = true;
        _message = null;
        _savedButUnverified = false;
        // Forces a render before the first await so "Checking…" and the disabled buttons show
        // during the network calls.
        StateHasChanged();
        // Tracks whether the save call returned, so the catch block can tell a failed save from a
        // failed probe.
        var saved = false;
        try
        {
            await VibesApiKeyGate.ConnectCloudProviderAsync(
                SettingsProvider, _selected.Name, Model, _apiKey.Trim());
            saved = true;

            // Best-effort probe; a bad key fails this call, so reflect it in the UI.
            var (reachable, error) = await Router.ValidateModelAsync(_selected.Name, Model);
            if (reachable)
            {
                _ok = true;
                _message = $"{_selected.Display} works! 🎉";
                Nav.NavigateTo("/");
            }
            else
            {
                // The key stays saved, so the user may proceed through "Continue anyway".
                _ok = false; _savedButUnverified = true;
                _message = "Saved, but couldn't verify the key: " + error;
            }
        }
        catch (Exception ex)
        {
            // Example: if the save call returns and ValidateModelAsync then throws, saved is true,
            // so the message reads "Saved, but couldn't verify the key." and the continue button
            // appears.
            _ok = false; _savedButUnverified = saved;
            _message = saved ? "Saved, but couldn't verify the key." : "Couldn't save the key.";
            // Only the exception message reaches the log, not the key itself.
            MauiProgram.LogToFile("Setup key verify failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including navigation, so the buttons re-enable when the
            // handler's completion triggers a re-render.
            _busy = false;
        }
    }

    /// <summary>
    /// Navigates without any check, relying on the key saved by an earlier Connect.
    /// </summary>
    private void ContinueAnyway() => Nav.NavigateTo("/");

    /// <summary>
    /// Name is the identifier passed to the gate and the router; Display and Emoji are only shown
    /// on screen.
    /// </summary>
    private sealed record CloudProvider(string Name, string Display, string Emoji, string DefaultModel);
}
