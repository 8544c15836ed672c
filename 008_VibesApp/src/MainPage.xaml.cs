/*
 * Configures the WebView2 control behind the Blazor WebView. Before the browser environment is
 * created, it passes extra browser arguments: spell checking always, and remote debugging when an
 * environment variable gives a positive port. After initialization, it turns on default context
 * menus and browser accelerator keys. When a second environment variable gives a positive port, it
 * also starts an automation bridge. Bridge startup failures are logged and swallowed.
 */
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Vibes.App.Components;

namespace Vibes.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Created once and reused, with Start called again if initialization repeats.
    /// </summary>
    private Services.VibesAutomationBridge? _automationBridge;

    public MainPage()
    {
        InitializeComponent();
    }

    private void BlazorWebView_BlazorWebViewInitializing(
        object? sender, BlazorWebViewInitializingEventArgs e)
    {
        // Enable WebView2's built-in spell checking
        var additionalArgs = "--enable-features=msSpellCheck";

        var cdpPortText = Environment.GetEnvironmentVariable("Vibes_CDP_PORT");
        // A missing, non-numeric or non-positive value leaves only the spell-check flag. For
        // example, "9222" appends the debugging arguments for port 9222.
        if (!string.IsNullOrWhiteSpace(cdpPortText)
            && int.TryParse(cdpPortText, out var cdpPort)
            && cdpPort > 0)
        {
            additionalArgs += $" --remote-debugging-port={cdpPort} --remote-allow-origins=*";
            MauiProgram.LogToFile($"CDP debugging enabled on port {cdpPort}");
        }

        // Options assigned in this Initializing handler apply to the environment the WebView then
        // creates.
        e.EnvironmentOptions = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = additionalArgs
        };
    }

    private void BlazorWebView_BlazorWebViewInitialized(
        object? sender, BlazorWebViewInitializedEventArgs e)
    {
        if (e.WebView is WebView2 win)
        {
            // CoreWebView2 may still be null here, so ApplyWindowsEditingSettings returns early.
            // This handler applies the settings once the core is ready.
            win.CoreWebView2Initialized += (_, _) => ApplyWindowsEditingSettings(win);
            ApplyWindowsEditingSettings(win);

            StartAutomationBridgeIfRequested(win);
        }
    }

    private static void ApplyWindowsEditingSettings(WebView2 win)
    {
        var settings = win.CoreWebView2?.Settings;
        if (settings is null)
            return;

        settings.AreDefaultContextMenusEnabled = true;
        settings.AreBrowserAcceleratorKeysEnabled = true;
    }

    private void StartAutomationBridgeIfRequested(WebView2 win)
    {
        var portText = Environment.GetEnvironmentVariable("Vibes_AUTOMATION_PORT");
        // Uses the same parsing rule as the debugging port: empty, non-numeric or non-positive
        // means no bridge.
        if (string.IsNullOrWhiteSpace(portText) || !int.TryParse(portText, out var port) || port <= 0)
            return;

        try
        {
            _automationBridge ??= new Services.VibesAutomationBridge(win, Dispatcher);
            _automationBridge.Start(port);
            MauiProgram.LogToFile($"Automation bridge enabled on port {port}");
        }
        catch (Exception e)
        {
            // Never let a broken test-harness toggle take down the real desktop host.
            MauiProgram.LogToFile($"Automation bridge failed to start on port {port}: {e}");
        }
    }
}
