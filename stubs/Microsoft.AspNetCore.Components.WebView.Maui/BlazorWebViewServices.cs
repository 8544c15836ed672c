// Stand-in (see BlazorWebView.cs): AddMauiBlazorWebView, and the bridge that lets the web server use the service
// instances of the MAUI app: its singletons are handed on from the app's provider, its scoped and transient services
// (and open generic registrations) are made per Blazor circuit from the same registrations.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Hosting;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddSingleton<IMauiInitializeService>(new BlazorWebViewServices(services));
        return services;
    }
}

internal sealed class BlazorWebViewServices(IServiceCollection registrations) : IMauiInitializeService
{
    public static BlazorWebViewServices? Current { get; private set; }

    private IServiceProvider? _provider;

    public void Initialize(IServiceProvider services)
    {
        _provider = services;
        Current = this;
    }

    public void CopyInto(IServiceCollection web)
    {
        var provider = _provider!;
        var present = web.Select(d => d.ServiceType).ToHashSet();
        var seen = new Dictionary<(Type, object?), int>();
        foreach (var d in registrations.ToList())
        {
            if (present.Contains(d.ServiceType) || d.ServiceType == typeof(IHostedService))
                continue;
            // Open generics (such as the typed HTTP client factory) hold no instance to share, so
            // they are made from the same registration.
            if (d.Lifetime != ServiceLifetime.Singleton || d.ServiceType.IsGenericTypeDefinition)
            {
                web.Add(d);
                continue;
            }
            var type = d.ServiceType;
            var index = seen.GetValueOrDefault((type, d.ServiceKey));
            seen[(type, d.ServiceKey)] = index + 1;
            web.Add(d.IsKeyedService
                ? new ServiceDescriptor(type, d.ServiceKey, (_, key) => provider.GetKeyedServices(type, key).ElementAt(index)!, ServiceLifetime.Singleton)
                : new ServiceDescriptor(type, _ => provider.GetServices(type).ElementAt(index)!, ServiceLifetime.Singleton));
        }
        web.AddSingleton<BlazorWebViewHostPage>();
    }
}
