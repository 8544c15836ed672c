/*
 * Lets the user review a vibe package before installing it, whether the JSON was staged by another
 * page, pasted into the box or read from an opened file. OnInitialized takes any staged package
 * and previews it at once. The paste and file paths both end in Preview, which parses _json into
 * _package or sets _error. While _package is set, the render swaps the paste box for a preview
 * with approval checkboxes. InstallAsync then sends the same _json text, not the parsed package,
 * to the service, and on success notifies listeners and navigates to the new app.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;
using SydeTor.Vibes.Sharing;
using Vibes.App.Services;

namespace Vibes.App.Components.Pages;

/// <summary>
/// Reviews a vibe package before it installs: the one another page staged (gallery catalog, pasted JSON on the
/// internals page), or one pasted or opened from a .vibe file here. The preview shows what the package creates;
/// Install makes it a new app.
/// </summary>
[Route("/import")]
public class ImportVibe : ComponentBase
{
    /// <summary>
    /// Cap on bytes read from an opened file, 20 × 1024 × 1024 = 20,971,520; a larger file makes
    /// OpenReadStream's read fail, and the page shows the "Couldn't read that file." message.
    /// </summary>
    private const long MaxPackageBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Set only for a package handed over by another page, where it supplies the preview's source
    /// label and verified/publisher line; reviewing from this page or pressing Cancel clears it.
    /// </summary>
    private StagedVibeImport? _staged;
    private string _json = string.Empty;
    /// <summary>
    /// Non-null while a parsed package is being previewed, which is what makes the render choose
    /// the preview over the paste box.
    /// </summary>
    private VibePackage? _package;
    private string? _error;
    /// <summary>
    /// Records are included by default, while tool approval starts off and needs the user to tick
    /// its box.
    /// </summary>
    private bool _includeRecords = true;
    private bool _approveTools;
    /// <summary>
    /// True while an install runs; it disables Install and Cancel and makes a repeated InstallAsync
    /// call return at once.
    /// </summary>
    private bool _busy;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IVibeService Vibes { get; set; } = null!;
    [Inject] private VibesUiState UiState { get; set; } = null!;
    [Inject] private VibeImportStagingService ImportStaging { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Taking the staged package clears the stage, so a later visit starts with the paste box.
        _staged = ImportStaging.Take();
        // With nothing staged, _json stays empty, so the Review button starts disabled.
        if (_staged is not null)
        {
            _json = _staged.PackageJson;
            Preview();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-page vibe-page--narrow");
        builder.AddMarkupContent(2, "<header class=\"vibe-hero\"><div class=\"vibe-hero__text\"><h1>📦 Install a vibe</h1>\r\n" +
            "            <p class=\"vibe-muted\">Review what a package creates and can do before anything installs.</p></div></header>");

        if (_package is null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "vibe-settings-card");
            builder.AddMarkupContent(5, "<label class=\"vibe-field__label\">Paste a vibe package (JSON) or open a .vibe file</label>");
            builder.OpenElement(6, "textarea");
            builder.AddAttribute(7, "class", "vibe-input vibe-mono");
            builder.AddAttribute(8, "rows", "10");
            builder.AddAttribute(9, "placeholder", "{ \"app\": { ... }, \"records\": [ ... ] }");
            // The textarea binds on change rather than per keystroke, so _json and the Review
            // button's disabled state follow the text as of the last change event.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(_json));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _json = value ?? string.Empty, _json));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "vibe-settings-card__actions");
            builder.OpenComponent<InputFile>(82);
            builder.AddComponentParameter(83, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OpenFileAsync));
            builder.AddComponentParameter(84, "accept", ".vibe,.json");
            builder.CloseComponent();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReviewPasted));
            // Text made only of whitespace counts as empty here.
            builder.AddAttribute(17, "disabled", string.IsNullOrWhiteSpace(_json));
            builder.AddContent(18, "Review");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderPreview(builder, _package);
        }

        if (_error is not null)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "vibe-alert vibe-alert--error");
            builder.AddAttribute(92, "style", "margin-top:10px");
            builder.AddContent(93, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderPreview(RenderTreeBuilder builder, VibePackage package)
    {
        var app = package.App;
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "vibe-settings-card");
        builder.OpenElement(22, "h2");
        builder.AddContent(23, app.Icon + " " + app.Name);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(app.Description))
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "vibe-muted");
            builder.AddContent(26, app.Description);
            builder.CloseElement();
        }
        if (_staged is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "vibe-muted");
            // A verified catalog stage reads, e.g., "From telmedex.com catalog · verified
            // publisher telmedex.com"; a verified stage with a blank publisher stops at "·
            // verified", and an unverified one shows only its label.
            builder.AddContent(29, "From " + _staged.SourceLabel
                + (_staged.Verified ? " · verified" + (string.IsNullOrWhiteSpace(_staged.Publisher) ? string.Empty : " publisher " + _staged.Publisher) : string.Empty));
            builder.CloseElement();
        }

        builder.AddMarkupContent(30, "<h3 class=\"vibe-section-h\">What it creates</h3>");
        builder.OpenElement(31, "ul");
        foreach (var entity in app.Entities)
        {
            builder.OpenElement(32, "li");
            // One field gives "1 field", while 0 or 3 give "0 fields" or "3 fields"; the records
            // line below is pluralised the same way.
            builder.AddContent(33, $"{entity.EntityNamePlural}: {entity.Fields.Count} field{(entity.Fields.Count == 1 ? "" : "s")}");
            builder.CloseElement();
        }
        builder.OpenElement(34, "li");
        builder.AddContent(35, $"{package.Records.Count} record{(package.Records.Count == 1 ? "" : "s")}");
        builder.CloseElement();
        builder.CloseElement();

        // The approval checkbox appears only when the app declares tools; this page never resets
        // _approveTools, so it keeps its last value across previews and is passed to the import
        // either way.
        if (app.Tools.Count > 0)
        {
            builder.AddMarkupContent(36, "<h3 class=\"vibe-section-h\">Tools that run C# code and need your approval</h3>");
            builder.OpenElement(37, "ul");
            foreach (var tool in app.Tools)
            {
                builder.OpenElement(38, "li");
                builder.OpenElement(39, "strong");
                builder.AddContent(40, tool.Name);
                builder.CloseElement();
                builder.AddContent(41, string.IsNullOrWhiteSpace(tool.Description) ? string.Empty : " — " + tool.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "vibe-checkline");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "checkbox");
            builder.AddAttribute(46, "checked", BindConverter.FormatValue(_approveTools));
            builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _approveTools = value, _approveTools));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(48, " Approve these tools now (you can also approve them later on the app's internals page)");
            builder.CloseElement();
        }
        // The records checkbox appears only when the package carries records; otherwise
        // _includeRecords keeps its value and is still passed on.
        if (package.Records.Count > 0)
        {
            builder.OpenElement(49, "label");
            builder.AddAttribute(50, "class", "vibe-checkline");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "checkbox");
            builder.AddAttribute(53, "checked", BindConverter.FormatValue(_includeRecords));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _includeRecords = value, _includeRecords));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(55, " Include its records");
            builder.CloseElement();
        }

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "vibe-settings-card__actions");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
        builder.AddAttribute(75, "disabled", _busy);
        builder.AddContent(76, _busy ? "Installing…" : "Install");
        builder.CloseElement();
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "vibe-btn");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOver));
        builder.AddAttribute(80, "disabled", _busy);
        builder.AddContent(81, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Clearing _error first means a successful parse hides any earlier message. Only
    /// VibePackageFormatException is caught; on that error _package is nulled, so the paste box
    /// returns still holding the same text.
    /// </summary>
    private void Preview()
    {
        _error = null;
        try
        {
            _package = VibePackager.FromJson(_json);
        }
        catch (VibePackageFormatException ex)
        {
            _package = null;
            _error = ex.Message;
        }
    }

    // Text edited in the paste box is no longer what the other page staged, so its source is dropped.
    private void ReviewPasted()
    {
        _staged = null;
        Preview();
    }

    // An opened file is reviewed like pasted text.
    private async Task OpenFileAsync(InputFileChangeEventArgs e)
    {
        try
        {
            // The using disposes the reader, and the stream it wraps, once the text has been read.
            using var reader = new StreamReader(e.File.OpenReadStream(MaxPackageBytes));
            _json = await reader.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            _error = "Couldn't read that file.";
            MauiProgram.LogToFile("Import file read failed: " + ex.Message);
            // Returning here skips the review, so _json keeps its earlier text because the failed
            // read never assigned it.
            return;
        }
        ReviewPasted();
    }

    private void StartOver()
    {
        // Cancel returns to the paste box with _json kept, so the text can be edited and reviewed
        // again; the checkbox flags stay as they were.
        _package = null;
        _staged = null;
        _error = null;
    }

    private async Task InstallAsync()
    {
        // Without a parsed package there is nothing to install, and a running install blocks a
        // second one.
        if (_package is null || _busy) return;
        _busy = true;
        _error = null;
        try
        {
            // VibeProvenance holds no fields yet, so the staged source and publisher show in the preview only.
            var result = await Vibes.ImportPackageJsonAsync(_json, _includeRecords, approveImportedTools: _approveTools);
            // Only a success that also returns the app counts; navigation leaves the page, so the
            // early return skips setting an error.
            if (result.Success && result.App is not null)
            {
                UiState.NotifyAppsChanged();
                Nav.NavigateTo("/app/" + result.App.Slug);
                return;
            }
            // A failed import without its own message falls back to this generic text.
            _error = result.Message ?? "The package could not be installed.";
        }
        catch (Exception ex)
        {
            // The exception text goes only to the log, and the user sees a fixed message.
            _error = "Couldn't install the package.";
            MauiProgram.LogToFile($"Import failed: {ex}");
        }
        finally
        {
            // Resetting in finally re-enables Install and Cancel after a failure or an exception.
            _busy = false;
        }
    }
}
