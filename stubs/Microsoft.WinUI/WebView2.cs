// Stand-in for WinUI's Microsoft.UI.Xaml.Controls.WebView2 control (Windows App SDK), which needs Windows and the
// Edge WebView2 runtime. Only the members the app calls are here. Off Windows no native web view is ever made, so
// CoreWebView2 stays null and CoreWebView2Initialized never fires; the BlazorWebView stand-in serves the pages to a
// browser instead and hands out no WebView2.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.UI.Xaml.Controls;

public class WebView2
{
    /// <summary>The control's browser core, null until it is initialized (always, here).</summary>
    public CoreWebView2? CoreWebView2 { get; }

    /// <summary>The address the control shows.</summary>
    public Uri? Source { get; set; }

    /// <summary>Raised once CoreWebView2 is ready.</summary>
    public event EventHandler? CoreWebView2Initialized;
}
