/*
 * Builds the app shell by hand as a Blazor render tree: a top bar, a sliding sidebar with fixed
 * links plus one link per installed app, and the routed page wrapped in an error boundary. On
 * first init it subscribes to app-list and navigation events, runs the API-key gate, then loads
 * the app list. After the first render it starts a background update check that can prompt through
 * a MAUI alert. Navigation events reset the error boundary, close the drawer and, while locked,
 * re-run the key gate; Dispose removes both subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using Vibes.App.Services;
using Vibes.App.Services.Llm;
using Vibes.App.Services.Updates;

namespace Vibes.App.Components.Layout;

/// <summary>
/// App shell: top bar + collapsible sidebar with a "My apps" list.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private VibesUpdateService Updates { get; set; } = null!;
    [Inject] private ILlmSettingsProvider SettingsProvider { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private VibesUiState UiState { get; set; } = null!;
    [Inject] private IVibeService Vibes { get; set; } = null!;

    /// <summary>
    /// Swapped for a new list on each successful load; stays empty, and the "My apps" section is
    /// not rendered, until a load succeeds.
    /// </summary>
    private List<VibeAppDefinition> _apps = new();
    /// <summary>
    /// Filled by the reference capture below so navigation and the Reload button can reset the
    /// boundary.
    /// </summary>
    private ErrorBoundary? _errorBoundary;
    private bool _navOpen;
    /// <summary>
    /// Set only by the key gate; adds the locked modifier class to the shell and keeps the gate
    /// re-running on each navigation.
    /// </summary>
    private bool _requiresKeySetup;
    /// <summary>
    /// Ensures the update check is started at most once for this layout instance.
    /// </summary>
    private bool _updateCheckStarted;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // With the gate open this concatenates null, so the class is just "vibe-shell " with no
        // modifier.
        builder.AddAttribute(1, "class", "vibe-shell " + (_requiresKeySetup ? "vibe-shell--locked" : null));

        // Top bar
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "vibe-topbar");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "vibe-topbar__menu");
        // Created with this component as receiver, so the component re-renders after the handler
        // flips the flag.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNav));
        builder.AddAttribute(7, "aria-label", "Menu");
        builder.AddMarkupContent(8, "☰");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n<span class=\"vibe-brand__mark\">✨</span>\n<span class=\"vibe-topbar__name\">Vibes</span>");
        builder.CloseElement();

        // The scrim exists only while the drawer is open; tapping it closes the drawer.
        if (_navOpen)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "vibe-scrim");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseNav));
            builder.CloseElement();
        }

        // Sidebar
        builder.OpenElement(13, "aside");
        builder.AddAttribute(14, "class", "vibe-sidebar " + (_navOpen ? "vibe-sidebar--open" : null));
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "vibe-brand");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
        builder.AddMarkupContent(18, "<span class=\"vibe-brand__mark\">✨</span>\n<span class=\"vibe-brand__name\">Vibes</span>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "nav");
        builder.AddAttribute(21, "class", "vibe-nav");
        // Only the home link uses exact matching, since a prefix match on "/" would mark it active
        // on every route.
        AddNavLink(builder, 22, "/", "🗂\uFE0F", "Your apps", NavLinkMatch.All);
        AddNavLink(builder, 23, "/create", "➕", "Build a new app");
        AddNavLink(builder, 24, "/import", "📦", "Install a vibe");
        AddNavLink(builder, 25, "/assistant", "💬", "Ask Vibes");
        AddNavLink(builder, 26, "/services", "🧰", "Services");
        AddNavLink(builder, 27, "/settings", "⚙\uFE0F", "Settings");
        builder.CloseElement();

        if (_apps.Count > 0)
        {
            builder.AddMarkupContent(28, "<div class=\"vibe-sidebar__section\">My apps</div>\n");
            builder.OpenElement(29, "nav");
            builder.AddAttribute(30, "class", "vibe-nav");
            // Each app's link reuses sequence numbers 31 to 41, so Blazor diffs these links by
            // position in the list.
            foreach (VibeAppDefinition app in _apps)
            {
                builder.OpenComponent<NavLink>(31);
                builder.AddComponentParameter(32, "class", "vibe-nav__link vibe-nav__link--app");
                builder.AddComponentParameter(33, "href", "/app/" + app.Slug);
                builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(35, "span");
                    content.AddAttribute(36, "class", "vibe-nav__ico");
                    content.AddContent(37, app.Icon);
                    content.CloseElement();
                    content.AddMarkupContent(38, "\n");
                    content.OpenElement(39, "span");
                    content.AddAttribute(40, "class", "vibe-nav__label");
                    content.AddContent(41, app.Name);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(42, "<div class=\"vibe-sidebar__footer\"><span>Part of the Swarm</span></div>");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");

        // Page body, guarded by an error boundary
        builder.OpenElement(44, "main");
        builder.AddAttribute(45, "class", "vibe-main");
        builder.OpenComponent<ErrorBoundary>(46);
        // Body is the routed page; an exception it throws is caught here and ErrorContent is shown
        // in its place.
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(content => content.AddContent(48, Body)));
        builder.AddAttribute(49, "ErrorContent", (RenderFragment<Exception>)(ex => content =>
        {
            content.OpenElement(50, "div");
            content.AddAttribute(51, "class", "vibe-empty");
            content.AddMarkupContent(52, "<div class=\"vibe-empty__icon\">😵</div>\n<h1>Something went wrong</h1>\n");
            content.OpenElement(53, "p");
            content.AddAttribute(54, "class", "vibe-muted");
            // Only the exception message is shown; the Reload button calls Recover to try
            // rendering Body again.
            content.AddContent(55, ex.Message);
            content.CloseElement();
            content.AddMarkupContent(56, "\n");
            content.OpenElement(57, "button");
            content.AddAttribute(58, "class", "vibe-btn vibe-btn--primary");
            content.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recover));
            content.AddContent(60, "Reload");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(61, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void AddNavLink(RenderTreeBuilder builder, int sequence, string href, string icon, string label, NavLinkMatch match = NavLinkMatch.Prefix)
    {
        // The region gives each call its own sequence scope, so the inner numbers 0 to 5 can
        // repeat across the six calls without clashing with the outer numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "vibe-nav__link");
        builder.AddComponentParameter(2, "href", href);
        builder.AddComponentParameter(3, "Match", match);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(5, $"<span class=\"vibe-nav__ico\">{icon}</span> {label}\n")));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscriptions are made before the awaits so events raised during the first key check and
        // load are not missed.
        UiState.AppsChanged += OnAppsChanged;
        Nav.LocationChanged += OnLocationChanged;

        // The gate runs before the app list loads, so a mobile user without a usable key is sent
        // to setup first.
        await EnforceKeyGateAsync();
        await LoadAppsAsync();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_updateCheckStarted)
        {
            _updateCheckStarted = true;
            // Deliberately not awaited so rendering continues; the method handles its own errors.
            _ = CheckForUpdatesAsync();
        }

        return Task.CompletedTask;
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // The check is given 10 seconds; OperationCanceledException is excluded from the catch
            // filter below, so a timed-out check is not logged.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            VibesUpdateCheckResult result = await Updates.CheckForUpdateAsync(timeout.Token);
            if (!result.UpdateAvailable || result.Manifest is null)
                return;

            // Alerts need a MAUI page; with no window or page the update offer is silently
            // skipped.
            Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
                return;

            bool install = await page.DisplayAlertAsync(
                "Vibes update",
                $"Vibes {result.LatestVersion} is ready to install.",
                "Update now",
                "Later");
            if (!install)
                return;

            // Failure to start the update is both logged and shown to the user, while failures in
            // the check itself are only logged.
            try
            {
                await Updates.StartUpdateAsync(result.Manifest);
            }
            catch (Exception ex)
            {
                MauiProgram.LogToFile($"Vibes update could not start: {ex}");
                await page.DisplayAlertAsync("Vibes update", $"The update could not start: {ex.Message}", "OK");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MauiProgram.LogToFile($"Vibes update check failed: {ex.Message}");
        }
    }

    private async Task EnforceKeyGateAsync()
    {
        // The gate applies only on mobile platforms; elsewhere the shell never locks.
        if (!VibesApiKeyGate.IsMobilePlatform)
            return;

        try
        {
            bool usable = await VibesApiKeyGate.HasUsableKeyAsync(SettingsProvider);
            _requiresKeySetup = !usable;
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile($"Key gate check failed: {ex.Message}");
            // On failure the flag keeps its previous value and neither redirect nor re-render
            // happens.
            return;
        }

        if (_requiresKeySetup && !IsSetupRoute(Nav.Uri))
            Nav.NavigateTo("/setup", forceLoad: false);

        // Marshalled through InvokeAsync because this also runs from the LocationChanged handler,
        // outside a normal render cycle.
        await InvokeAsync(StateHasChanged);
    }

    private static bool IsSetupRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath.TrimEnd('/');
        return path.EndsWith("/setup", StringComparison.OrdinalIgnoreCase);
    }

    private async Task LoadAppsAsync()
    {
        try
        {
            IReadOnlyList<VibeAppDefinition> all = await Vibes.ListAppsAsync();
            // A copy is stored; if listing throws, the previous list stays and the failure is only
            // logged.
            _apps = all.ToList();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile($"MainLayout LoadApps failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Not awaited; LoadAppsAsync catches its own errors.
    /// </summary>
    private void OnAppsChanged() => _ = LoadAppsAsync();

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Resetting here means a new route renders its page instead of the previous page's error
        // screen.
        _errorBoundary?.Recover();

        if (_navOpen)
        {
            _navOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }

        // Re-checked only while locked, so once a usable key exists the next navigation unlocks
        // the shell; without one it redirects back to setup.
        if (_requiresKeySetup)
            _ = InvokeAsync(EnforceKeyGateAsync);
    }

    private void ToggleNav() => _navOpen = !_navOpen;
    private void CloseNav() { _navOpen = false; }
    private void GoHome() => Nav.NavigateTo("/");

    private void Recover() => _errorBoundary?.Recover();

    public void Dispose()
    {
        // Unsubscribing keeps later AppsChanged or LocationChanged events from calling into this
        // disposed layout.
        UiState.AppsChanged -= OnAppsChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
