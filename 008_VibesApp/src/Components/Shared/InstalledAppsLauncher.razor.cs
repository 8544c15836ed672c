/*
 * Lists the installed desktop app shortcuts from IInstalledAppCatalog in a searchable, sortable
 * table and launches one on button click or row double-click. The catalog is loaded once on init
 * and again on Refresh into _apps. Each render filters and sorts that list through VisibleApps,
 * using the search text and sort state that the input, headers and SortBy change. LoadAsync and
 * LaunchAsync share the status message fields, and _launchingId blocks a second launch while one
 * is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Vibes.Models;
using Vibes.App.Services;

namespace Vibes.App.Components.Shared;

public class InstalledAppsLauncher : ComponentBase
{
    [Parameter, EditorRequired] public VibeAppDefinition App { get; set; } = null!;

    [Inject] private IInstalledAppCatalog Catalog { get; set; } = null!;

    /// <summary>
    /// Full catalog from the last successful load; a failed refresh keeps the previous list.
    /// </summary>
    private List<InstalledAppInfo> _apps = new();
    private string _search = string.Empty;
    private string _sort = "name";
    private bool _ascending = true;
    private bool _loading = true;
    /// <summary>
    /// Status line above the table; _messageOk picks the ok or error alert style.
    /// </summary>
    private string? _message;
    private bool _messageOk;
    /// <summary>
    /// Id of the app being launched, or null; while set, LaunchAsync ignores further launches and
    /// that row's button reads "Opening...".
    /// </summary>
    private string? _launchingId;

    /// <summary>
    /// Launching is allowed when there are no Launcher settings; only an explicit AllowLaunch of
    /// false blocks it.
    /// </summary>
    private bool CanLaunch => App.Launcher?.AllowLaunch ?? true;

    /// <summary>
    /// Rebuilt from _apps on every render, so typing or clicking a header reorders rows without
    /// reloading the catalog.
    /// </summary>
    private List<InstalledAppInfo> VisibleApps
    {
        get
        {
            IEnumerable<InstalledAppInfo> apps = _apps;
            if (!string.IsNullOrWhiteSpace(_search))
            {
                // The trimmed term is matched as a substring of name, source or shortcut path,
                // ignoring case; e.g. "edit" keeps an app named "Text Editor".
                var term = _search.Trim();
                apps = apps.Where(a =>
                    a.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    a.Source.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    a.LaunchPath.Contains(term, StringComparison.CurrentCultureIgnoreCase));
            }

            // Source sort breaks ties by name, ascending even when source is descending; path has
            // no tie-break; any other key sorts by name.
            apps = _sort switch
            {
                "source" => _ascending
                    ? apps.OrderBy(a => a.Source, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                    : apps.OrderByDescending(a => a.Source, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
                "path" => _ascending
                    ? apps.OrderBy(a => a.LaunchPath, StringComparer.CurrentCultureIgnoreCase)
                    : apps.OrderByDescending(a => a.LaunchPath, StringComparer.CurrentCultureIgnoreCase),
                _ => _ascending
                    ? apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                    : apps.OrderByDescending(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            };

            return apps.ToList();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "host-app host-app--launcher");

        // Toolbar: title, description, search and refresh.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "host-app__toolbar");

        builder.OpenElement(4, "div");
        builder.OpenElement(5, "h2");
        builder.AddContent(6, App.Launcher?.Title ?? App.Name);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "vibe-muted");
        builder.AddContent(9, App.Launcher?.Description ?? "Browse, sort, search, and launch installed desktop apps.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "host-app__actions");

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "class", "vibe-input host-app__search");
        builder.AddAttribute(14, "placeholder", "Search apps");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_search));
        // The binder writes each keystroke into _search, and SetUpdatesAttributeName tells Blazor
        // the browser edits value itself when it diffs.
        builder.AddAttribute(16, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "vibe-btn");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(20, "disabled", _loading);
        builder.AddContent(21, _loading ? "Refreshing..." : "Refresh");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (_message is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "vibe-alert " + (_messageOk ? "vibe-alert--ok" : "vibe-alert--error"));
            builder.AddContent(24, _message);
            builder.CloseElement();
        }

        if (_loading)
        {
            // Shown on first load and during refresh, hiding the table until the catalog call
            // ends.
            builder.AddMarkupContent(25, "<div class=\"vibe-loading\">Loading installed apps...</div>");
        }
        else
        {
            var visible = VisibleApps;
            if (visible.Count == 0)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "vibe-empty vibe-empty--inline");
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "vibe-empty__icon");
                builder.AddContent(30, App.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(31, "<h2>No apps found</h2>");
                builder.AddMarkupContent(32, "<p class=\"vibe-muted\">Try clearing the search or refreshing the catalog.</p>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "vibe-tablewrap");
                builder.OpenElement(35, "table");
                builder.AddAttribute(36, "class", "vibe-table host-table");

                builder.OpenElement(37, "thead");
                builder.OpenElement(38, "tr");
                // Each header opens its own region, so numbering inside AddSortHeader starts at
                // zero again; 39, 46 and 53 place the regions in this sequence.
                AddSortHeader(builder, 39, "name", "Name ");
                AddSortHeader(builder, 46, "source", "Source ");
                AddSortHeader(builder, 53, "path", "Shortcut ");
                builder.AddMarkupContent(60, "<th class=\"host-table__launch\">Launch</th>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(61, "tbody");
                foreach (var item in visible)
                {
                    builder.OpenElement(62, "tr");
                    builder.AddAttribute(63, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LaunchAsync(item)));
                    builder.AddAttribute(64, "title", "Double-click to launch");
                    // Keying rows by Id keeps each row's elements with its app when filtering or
                    // sorting reorders them; Ids must be unique among visible rows, as Blazor
                    // rejects duplicate sibling keys.
                    builder.SetKey(item.Id);

                    builder.OpenElement(65, "td");
                    builder.OpenElement(66, "strong");
                    builder.AddContent(67, item.Name);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(68, "td");
                    builder.AddContent(69, item.Source);
                    builder.CloseElement();

                    builder.OpenElement(70, "td");
                    builder.AddAttribute(71, "class", "host-table__path");
                    builder.AddContent(72, item.LaunchPath);
                    builder.CloseElement();

                    builder.OpenElement(73, "td");
                    builder.AddAttribute(74, "class", "host-table__launch");
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "class", "vibe-btn vibe-btn--sm vibe-btn--primary");
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LaunchAsync(item)));
                    // Stops the button's click and double-click from reaching the row, so the
                    // row's ondblclick doesn't launch the app a second time.
                    builder.AddEventStopPropagationAttribute(78, "onclick", true);
                    builder.AddEventStopPropagationAttribute(81, "ondblclick", true);
                    // Only the launching row is disabled; other rows stay enabled, but LaunchAsync
                    // drops their clicks until the launch ends.
                    builder.AddAttribute(79, "disabled", !CanLaunch || _launchingId == item.Id);
                    builder.AddContent(80, _launchingId == item.Id ? "Opening..." : "Open");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void AddSortHeader(RenderTreeBuilder builder, int seq, string key, string label)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "th");
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "class", "host-table__sort");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(key)));
        builder.AddContent(4, label);
        builder.AddContent(5, SortGlyph(key));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blazor renders once with _loading true before the catalog call finishes, then again when it
    /// completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Set before the await so that a Refresh click first renders "Refreshing..." with the
        // button disabled.
        _loading = true;
        _message = null;
        try
        {
            var apps = await Catalog.ListAsync();
            _apps = apps.ToList();
            _messageOk = true;
            // E.g. 1 app gives "Loaded 1 app shortcut." and 3 apps give "Loaded 3 app shortcuts.".
            _message = $"Loaded {_apps.Count} app shortcut{(_apps.Count == 1 ? "" : "s")}.";
        }
        catch (Exception ex)
        {
            _messageOk = false;
            _message = "Couldn't read installed apps.";
            // The full exception goes to the log file; the user sees only the short message.
            MauiProgram.LogToFile($"InstalledAppsLauncher load failed: {ex}");
        }
        finally
        {
            // Runs after success and failure alike, so the loading view gives way to the table or
            // the empty state.
            _loading = false;
        }
    }

    private async Task LaunchAsync(InstalledAppInfo item)
    {
        // Repeats the button's disabled check because the row's double-click has no disabled
        // state.
        if (!CanLaunch || _launchingId is not null) return;
        _launchingId = item.Id;
        _message = null;
        try
        {
            await Catalog.LaunchAsync(item.Id);
            _messageOk = true;
            _message = $"Opened {item.Name}.";
        }
        catch (Exception ex)
        {
            _messageOk = false;
            _message = $"Couldn't open {item.Name}.";
            MauiProgram.LogToFile($"InstalledAppsLauncher launch failed: {ex}");
        }
        finally
        {
            // Cleared in finally so a failed launch doesn't leave the row stuck on "Opening...".
            _launchingId = null;
        }
    }

    /// <summary>
    /// Clicking the current column flips direction; another column switches to it ascending. E.g.
    /// with name ascending, clicking Name gives descending, then clicking Source gives source
    /// ascending.
    /// </summary>
    private void SortBy(string key)
    {
        if (string.Equals(_sort, key, StringComparison.OrdinalIgnoreCase))
            _ascending = !_ascending;
        else
        {
            _sort = key;
            _ascending = true;
        }
    }

    /// <summary>
    /// Appended after the label, so the active column reads "Name up" or "Name down"; other columns
    /// get an empty string.
    /// </summary>
    private string SortGlyph(string key)
        => string.Equals(_sort, key, StringComparison.OrdinalIgnoreCase)
            ? _ascending ? "up" : "down"
            : "";
}
