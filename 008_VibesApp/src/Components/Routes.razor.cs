/*
 * Sets up the app's routing: a Router scans this assembly for routable components and renders the
 * matching page, or a fallback page when no route matches. Matched pages get MainLayout as their
 * default layout, and focus moves to their first h1 after each navigation. Unmatched URLs render a
 * static "Page not found" block inside the same MainLayout, with a link back to the root path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Vibes.App.Components.Layout;

namespace Vibes.App.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The integer passed first to each builder call is a sequence number that Blazor uses to
        // match nodes between renders, so each call keeps its own fixed number.
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
        // Only components in the assembly that contains Routes are found, so pages placed in
        // another assembly would not be routed.
        __builder.AddComponentParameter(1, "AppAssembly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(Routes).Assembly));
        // Found receives the RouteData of the matched route, and both RouteView and
        // FocusOnNavigate below are given that same instance.
        __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) =>
        {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            __builder2.AddComponentParameter(5, "DefaultLayout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::Vibes.App.Components.Layout.MainLayout)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(6, "\r\n        ");
            // After each navigation, FocusOnNavigate moves keyboard focus to the first element
            // matching the "h1" selector, so each page is expected to start with an h1.
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(7);
            __builder2.AddComponentParameter(8, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            __builder2.AddComponentParameter(9, "Selector", "h1");
            __builder2.CloseComponent();
        }));
        // The NotFound content is used only when no route matches, and it wraps its markup in
        // MainLayout itself because it has no RouteView to apply a default layout.
        __builder.AddAttribute(10, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(11);
            __builder2.AddComponentParameter(12, "Layout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::Vibes.App.Components.Layout.MainLayout)));
            __builder2.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddMarkupContent(14, "<div class=\"vibe-empty\"><div class=\"vibe-empty__icon\">🧭</div>\r\n                <h1>Page not found</h1>\r\n                <p>That page doesn't exist.</p>\r\n                <a class=\"vibe-btn vibe-btn--primary\" href=\"/\">Back to your apps</a></div>");
            }
            ));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
