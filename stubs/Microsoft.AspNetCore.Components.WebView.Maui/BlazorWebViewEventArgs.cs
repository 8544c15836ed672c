// Stand-in (see BlazorWebView.cs): the event arguments of the MAUI BlazorWebView's initialization events.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView;

public class BlazorWebViewInitializingEventArgs : EventArgs
{
    /// <summary>Kept for the caller; the stand-in serves to a browser, which takes no WebView2 options.</summary>
    public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
}

public class BlazorWebViewInitializedEventArgs : EventArgs
{
    /// <summary>The web server that shows the root components (no native web view here).</summary>
    public object? WebView { get; init; }
}
