/*
 * Tests the calendar weather provider against an HttpListener on a free loopback port that answers
 * both its geocoding and forecast calls. The constructor starts the listener and a background
 * loop, then sets the two address variables before building the services. That loop records each
 * request's path and query in order and replies with fixed JSON chosen by path. One test follows a
 * forecast from geocoding to a parsed day; the other shows that a blank location stops before any
 * request. Dispose clears the variables and closes the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Models;
using Vibes.App.Services;

namespace Vibes.App.Tests;

/// <summary>The calendar weather provider as AddVibesAppCore registers it, its two addresses set to a listener here.</summary>
public sealed class CalendarWeatherProviderTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Filled by the answer loop on another thread, hence a concurrent queue. Tests read its first
    /// and last entries to check which calls were made.
    /// </summary>
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly ServiceProvider _services;

    public CalendarWeatherProviderTests()
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped at once so that
        // the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The loop is not awaited; it ends when the listener closes.
        _ = Task.Run(AnswerAsync);
        // These variables are process-wide and are set before the services are built; Dispose
        // clears them.
        Environment.SetEnvironmentVariable("Vibes_WEATHER_GEOCODING_URL", $"http://127.0.0.1:{port}/geo");
        Environment.SetEnvironmentVariable("Vibes_WEATHER_FORECAST_URL", $"http://127.0.0.1:{port}/forecast");
        // Each test instance gets its own temporary data folder.
        _services = new ServiceCollection()
            .AddVibesAppCore(new VibesDataPaths(Path.Combine(Path.GetTempPath(), "vibes-weather-" + Guid.NewGuid().ToString("n"))))
            .BuildServiceProvider();
    }

    private ICalendarWeatherProvider Weather => _services.GetRequiredService<ICalendarWeatherProvider>();

    [Fact]
    public async Task Forecast_comes_from_the_configured_addresses()
    {
        var result = await Weather.GetForecastAsync(new VibeCalendarWeatherSpec
        {
            Days = 2, IncludeDaysWithoutEvents = true, DefaultLocation = " Seattle ", ShowHourly = true,
        });

        Assert.Equal("Forecast for the next 2 days", result.Status);
        // The default location is trimmed before geocoding, and only one match is asked for.
        Assert.Equal("/geo?count=1&name=Seattle", _requests.First());
        // The forecast request carries the geocoded coordinates and the requested day count.
        Assert.StartsWith("/forecast?latitude=47.6&longitude=-122.3&forecast_days=2&", _requests.Last());
        var first = result.Days[0];
        Assert.Equal(("Seattle, Washington, United States", "Rain", 51.0, 40.0, 80), (first.ResolvedLocation, first.Summary, first.HighF, first.LowF, first.PrecipitationProbability));
        Assert.Equal(["Clear", "Cloudy"], first.Hourly.Select(h => h.Summary));
    }

    [Fact]
    public async Task A_blank_default_location_asks_for_one_and_calls_no_service()
    {
        var result = await Weather.GetForecastAsync(new VibeCalendarWeatherSpec { IncludeDaysWithoutEvents = true, DefaultLocation = " " });

        Assert.Contains("Set a default location to forecast days without events.", result.Warnings);
        Assert.Empty(result.Days);
        // An empty queue shows that no request reached the listener.
        Assert.Empty(_requests);
    }

    private async Task AnswerAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var url = context.Request.Url!.PathAndQuery;
            _requests.Enqueue(url);
            // Paths starting with /geo get the geocoding reply, and every other path gets the
            // forecast reply.
            var body = url.StartsWith("/geo", StringComparison.Ordinal)
                ? """{"results":[{"name":"Seattle","admin1":"Washington","country":"United States","latitude":47.6,"longitude":-122.3}]}"""
                : """
                  {"daily":{"time":["2026-01-05","2026-01-06"],"weather_code":[63,0],"temperature_2m_max":[51,48],"temperature_2m_min":[40,38],"precipitation_probability_max":[80,5]},
                   "hourly":{"time":["2026-01-05T00:00","2026-01-05T01:00","2026-01-05T02:00","2026-01-05T03:00"],"weather_code":[0,63,63,3],"temperature_2m":[41,42,43,44],"precipitation_probability":[5,80,80,20]}}
                  """;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("Vibes_WEATHER_GEOCODING_URL", null);
        Environment.SetEnvironmentVariable("Vibes_WEATHER_FORECAST_URL", null);
        _services.Dispose();
        _listener.Close();
    }
}
