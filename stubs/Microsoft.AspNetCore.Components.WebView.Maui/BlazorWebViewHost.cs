// Stand-in (see BlazorWebView.cs): the page the web server renders, the HostPage with each root component placed in
// the element its selector (#id) names, rendered interactively on the server.
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class BlazorWebViewHostPage
{
    public List<(string Markup, RootComponent? Component)> Parts { get; } = new();

    public void Load(string html, IEnumerable<RootComponent> components)
    {
        // The MAUI host page loads blazor.webview.js, which runs only inside a native web view, so
        // it is swapped for blazor.web.js, the script that ASP.NET Core serves to a browser.
        html = html.Replace("_framework/blazor.webview.js", "_framework/blazor.web.js");
        if (!html.Contains("_framework/blazor.web.js"))
            html = html.Replace("</body>", "<script src=\"_framework/blazor.web.js\"></script></body>");
        foreach (var component in components)
        {
            var id = component.Selector?.TrimStart('#') ?? "";
            var at = html.IndexOf($"id=\"{id}\"", StringComparison.Ordinal);
            if (at < 0)
                throw new InvalidOperationException($"The host page has no element for selector {component.Selector}.");
            var open = html.IndexOf('>', at) + 1;
            var close = html.IndexOf("</", open, StringComparison.Ordinal);
            Parts.Add((html[..open], component));
            html = html[close..];
        }
        Parts.Add((html, null));
    }
}

internal sealed class BlazorWebViewHost : ComponentBase
{
    [Inject] private BlazorWebViewHostPage Page { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var (markup, component) in Page.Parts)
        {
            builder.AddMarkupContent(0, markup);
            if (component?.ComponentType is null)
                continue;
            builder.OpenComponent(1, component.ComponentType);
            foreach (var (name, value) in component.Parameters ?? new Dictionary<string, object?>())
                builder.AddComponentParameter(2, name, value);
            builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
            builder.CloseComponent();
        }
    }
}
