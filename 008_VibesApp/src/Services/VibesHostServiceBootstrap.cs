/*
 * Makes three host-side capabilities callable by name: each one is registered as a handler
 * delegate on the builtin adapter, and a matching definition is added to the service catalog so it
 * can be discovered. EnsureAsync registers the handlers first, initializes the catalog, and then
 * adds each definition only if the catalog has no entry with that name. Each definition's config
 * holds a handler key equal to the name given to Register. The handlers read loosely typed
 * arguments through BoolArg, IntArg and StringArg, which fall back to defaults. They return their
 * payloads as JSON built with shared web options.
 */
using System.Text.Json;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes.Models;

namespace Vibes.App.Services;

public static class VibesHostServiceBootstrap
{
    /// <summary>
    /// Web defaults give camelCase property names. All three handlers share this instance, so their
    /// payloads use the same casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task EnsureAsync(
        IServiceCatalog catalog,
        BuiltinServiceAdapter builtin,
        IInstalledAppCatalog appCatalog,
        ICalendarWeatherProvider weather,
        ISystemTroubleshooterService troubleshooter,
        CancellationToken ct = default)
    {
        // Handlers are registered before any catalog work. They therefore exist even when every
        // definition is already stored and each EnsureService call returns early.
        RegisterHandlers(builtin, appCatalog, weather, troubleshooter);
        await catalog.InitializeAsync(ct).ConfigureAwait(false);

        // The whenToUse text lists the argument keys that the handler reads. Because EnsureService
        // never updates an existing entry, a change to this text or this description reaches only
        // catalogs that don't have the entry yet.
        await EnsureService(catalog, "system_diagnostics_snapshot", SydeTor.Services.ServiceKind.HostCapability,
            "Collect a read-only local system diagnostics snapshot: OS/runtime, drives, top memory processes, network adapters, and recent warning/error events when available.",
            "Use when a Vibes app or agent needs evidence about why the computer is slow, crashing, offline, out of disk space, or otherwise behaving unexpectedly. Args: allowDiagnostics, allowProcesses, allowNetwork.",
            new() { "host", "system", "diagnostics", "troubleshooting", "read-only" },
            new() { ["handler"] = "system_diagnostics_snapshot" },
            SydeTor.Services.ServiceSideEffect.None,
            ct).ConfigureAwait(false);

        await EnsureService(catalog, "installed_apps_list", SydeTor.Services.ServiceKind.HostCapability,
            "List launchable desktop applications and shortcuts visible to Vibes.",
            "Use when an app needs to browse, search, group, or reason over installed desktop apps. Args: limit.",
            new() { "host", "apps", "launcher", "desktop", "read-only" },
            new() { ["handler"] = "installed_apps_list" },
            SydeTor.Services.ServiceSideEffect.None,
            ct).ConfigureAwait(false);

        await EnsureService(catalog, "calendar_weather_forecast", SydeTor.Services.ServiceKind.HostCapability,
            "Read SwarmMarshal calendar locations and fetch weather forecasts for the next days.",
            "Use when an app needs weather based on upcoming calendar locations or a default location for days with no events. Args: days, includeDaysWithoutEvents, defaultLocation, showHourly.",
            new() { "host", "calendar", "weather", "forecast", "swarmmarshal" },
            new() { ["handler"] = "calendar_weather_forecast" },
            SydeTor.Services.ServiceSideEffect.ReadOnly,
            ct).ConfigureAwait(false);
    }

    private static void RegisterHandlers(
        BuiltinServiceAdapter builtin,
        IInstalledAppCatalog appCatalog,
        ICalendarWeatherProvider weather,
        ISystemTroubleshooterService troubleshooter)
    {
        builtin.Register("system_diagnostics_snapshot", async (args, ct) =>
        {
            // Screenshots and suggested fixes are always allowed. Callers can turn off only
            // diagnostics, process inspection and network inspection, and each defaults to true
            // when its argument is missing or unparsable.
            var spec = new VibeSystemTroubleshooterSpec
            {
                AllowDiagnostics = BoolArg(args, "allowDiagnostics", true),
                AllowScreenshots = true,
                AllowProcessInspection = BoolArg(args, "allowProcesses", true),
                AllowNetworkInspection = BoolArg(args, "allowNetwork", true),
                AllowSuggestedFixes = true,
            };
            var snapshot = await troubleshooter.CollectSnapshotAsync(spec, ct).ConfigureAwait(false);
            return SydeTor.Services.ServiceCallResult.Success(JsonSerializer.Serialize(snapshot, JsonOptions));
        });

        builtin.Register("installed_apps_list", async (args, ct) =>
        {
            // A missing limit gives 250, "5000" becomes 1000, and 0 or a negative value becomes 1.
            var limit = Math.Clamp(IntArg(args, "limit", 250), 1, 1000);
            // Take runs after ListAsync returns, so the whole list is loaded before it is cut.
            // Only id, name and source leave this handler.
            var apps = (await appCatalog.ListAsync(ct).ConfigureAwait(false))
                .Take(limit)
                .Select(a => new { id = a.Id, name = a.Name, source = a.Source })
                .ToArray();
            return SydeTor.Services.ServiceCallResult.Success(JsonSerializer.Serialize(apps, JsonOptions));
        });

        builtin.Register("calendar_weather_forecast", async (args, ct) =>
        {
            // Days defaults to 14 and is clamped to 1..16, so 30 becomes 16. The calendar source
            // is fixed. showHourlyGraphics is read here even though it is not among the args
            // advertised in the definition.
            var spec = new VibeCalendarWeatherSpec
            {
                Days = Math.Clamp(IntArg(args, "days", 14), 1, 16),
                CalendarSource = "SwarmMarshal",
                IncludeDaysWithoutEvents = BoolArg(args, "includeDaysWithoutEvents", false),
                DefaultLocation = StringArg(args, "defaultLocation"),
                ShowHourly = BoolArg(args, "showHourly", false),
                ShowHourlyGraphics = BoolArg(args, "showHourlyGraphics", false),
            };
            var result = await weather.GetForecastAsync(spec, ct).ConfigureAwait(false);
            return SydeTor.Services.ServiceCallResult.Success(JsonSerializer.Serialize(result, JsonOptions));
        });
    }

    /// <summary>
    /// Inserts by name only: if GetAsync finds any entry with this name, the method returns and the
    /// stored definition is left as it is.
    /// </summary>
    private static async Task EnsureService(
        IServiceCatalog catalog,
        string name,
        SydeTor.Services.ServiceKind kind,
        string description,
        string whenToUse,
        List<string> tags,
        Dictionary<string, string> config,
        SydeTor.Services.ServiceSideEffect sideEffect,
        CancellationToken ct)
    {
        var existing = await catalog.GetAsync(name, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return;
        }

        var def = new SydeTor.Services.ServiceDefinition
        {
            Name = name,
            Kind = kind,
            Description = description,
            WhenToUse = whenToUse,
            Tags = tags,
            Config = config,
            SideEffect = sideEffect,
            CreatedBy = "system"
        };

        await catalog.AddAsync(def, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or null value gives the fallback, and so does any value that cannot be read as a
    /// bool, such as the number 1. A native bool is used directly. A JSON true or false maps
    /// directly, and a JSON string or plain string is parsed with bool.TryParse, so "TRUE" yields
    /// true.
    /// </summary>
    private static bool BoolArg(IReadOnlyDictionary<string, object> args, string key, bool fallback)
    {
        if (!args.TryGetValue(key, out var value) || value is null)
        {
            return fallback;
        }
        if (value is bool b)
        {
            return b;
        }
        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(element.GetString(), out var parsed) => parsed,
                _ => fallback
            };
        }
        return value is string text && bool.TryParse(text, out var parsedText) ? parsedText : fallback;
    }

    /// <summary>
    /// A long is accepted only strictly inside the int range, so int.MaxValue stored as a long
    /// gives the fallback. A double is truncated, so 2.9 becomes 2. A JSON number must fit Int32
    /// exactly, so a JSON 2.5 gives the fallback. Numeric strings, native or JSON, are parsed.
    /// </summary>
    private static int IntArg(IReadOnlyDictionary<string, object> args, string key, int fallback)
    {
        if (!args.TryGetValue(key, out var value) || value is null)
        {
            return fallback;
        }
        return value switch
        {
            int i => i,
            long l when l > int.MinValue && l < int.MaxValue => (int)l,
            double d => (int)d,
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var i) => i,
            JsonElement element when element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var i) => i,
            string s when int.TryParse(s, out var i) => i,
            _ => fallback
        };
    }

    /// <summary>
    /// Never returns null. A missing value, null or JSON null gives an empty string, and JSON
    /// strings are unwrapped. Other JSON kinds return their raw text, so the number 42 becomes
    /// "42". Anything else uses ToString.
    /// </summary>
    private static string StringArg(IReadOnlyDictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var value) || value is null)
        {
            return string.Empty;
        }
        return value is JsonElement element
            ? element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : element.ValueKind == JsonValueKind.Null ? string.Empty : element.ToString()
            : value.ToString() ?? string.Empty;
    }
}
