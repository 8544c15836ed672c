// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView, which NuGet does not serve here and which
// needs a platform web view. Instead of hosting the root components in a native web view, it serves them to a browser
// on this machine: once its window is created it starts a web server on http://127.0.0.1:<port> (the port from the
// setting Vibes_WEBVIEW_PORT, 5080 when unset; 0 picks a free one) that renders the HostPage with the RootComponents
// through Blazor's interactive server rendering from ASP.NET Core's shared framework, using the services MauiProgram built.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
    public IDictionary<string, object?>? Parameters { get; set; }
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}

public class BlazorWebView : View
{
    private Window? _window;
    private WebApplication? _web;

    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>The address the root components are served at, once started.</summary>
    public Uri? ServedAddress { get; private set; }

    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;

    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == WindowProperty.PropertyName && Window is { } window && window != _window)
        {
            _window = window;
            window.Created += (_, _) => _ = StartAsync();
        }
    }

    public async Task StartAsync()
    {
        if (_web is not null)
            return;
        var maui = BlazorWebViewServices.Current
            ?? throw new InvalidOperationException("AddMauiBlazorWebView was not called on the app's services.");
        BlazorWebViewInitializing?.Invoke(this, new BlazorWebViewInitializingEventArgs());

        var hostPage = HostPage ?? "wwwroot/index.html";
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            // The app whose components are shown names the static web assets (also when a test host starts it).
            ApplicationName = (RootComponents.FirstOrDefault()?.ComponentType?.Assembly ?? System.Reflection.Assembly.GetEntryAssembly())?.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.GetDirectoryName(hostPage) is { Length: > 0 } root ? root : "wwwroot",
            EnvironmentName = Environments.Development,
        });
        var port = int.TryParse(Environment.GetEnvironmentVariable("Vibes_WEBVIEW_PORT"), out var p) ? p : 5080;
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        maui.CopyInto(builder.Services);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var app = builder.Build();
        var html = ReadHostPage(app.Environment.WebRootFileProvider, Path.GetFileName(hostPage));
        app.Services.GetRequiredService<BlazorWebViewHostPage>().Load(html, RootComponents);
        app.UseStaticFiles();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<BlazorWebViewHost>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(RootComponents.Select(c => c.ComponentType!.Assembly).Distinct().ToArray());
        await app.StartAsync();
        _web = app;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        ServedAddress = new Uri(address);
        Console.WriteLine($"BlazorWebView stand-in: open {ServedAddress} in a browser");
        BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = app });
    }

    private static string ReadHostPage(IFileProvider files, string name)
    {
        var file = files.GetFileInfo(name);
        if (!file.Exists)
            throw new FileNotFoundException($"Host page {name} was not found in the web root.");
        using var reader = new StreamReader(file.CreateReadStream());
        return reader.ReadToEnd();
    }
}
