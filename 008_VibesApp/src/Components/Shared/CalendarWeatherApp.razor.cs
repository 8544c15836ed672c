/*
 * Shows a weather forecast for each day of an app's calendar lookahead and refreshes it on
 * request. When parameters are set, a key built from the app definition and its weather settings
 * is compared with the last one loaded, and the forecast is fetched from the injected provider
 * only when the key changes. The Refresh button calls the same loader directly. Rendering shows
 * one of three states: loading, error when the fetch failed, or the result. A result is shown as
 * status, warnings and one card per day, each card with an optional hourly strip whose CSS classes
 * and glyphs come from keyword matching on the summary text.
 */
using Microsoft.AspNetCore.Components;
using Vibes.App.Services;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

public class CalendarWeatherApp : ComponentBase
{
    /// <summary>
    /// Starts true, so the first render shows the loading message before any fetch has run.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Null either before the first load or after a failed one; the render checks _loading first,
    /// so during a refresh the previous result stays hidden rather than cleared.
    /// </summary>
    private CalendarWeatherResult? _result;
    /// <summary>
    /// The settings key of the last load, compared in OnParametersSetAsync so that a parent
    /// re-render with unchanged settings does not fetch again.
    /// </summary>
    private string? _loadedKey;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "host-app host-app--weather");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "host-app__toolbar");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "h2");
        // Falls back to the app's name when it has no calendar weather spec.
        __builder.AddContent(6, App.CalendarWeather?.Title ?? App.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n            ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "vibe-muted");
        __builder.AddContent(10, App.CalendarWeather?.Description ?? "Weather for the places on your upcoming SwarmMarshal calendar.");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "host-app__actions");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "vibe-pill");
        // Shows the clamped Days value, so a spec of 0 reads "1 day lookahead" and 30 reads "16
        // day lookahead".
        __builder.AddContent(16, Days);
        __builder.AddContent(17, " day lookahead");
        __builder.CloseElement();
        // This pill needs both settings: open days must be included and a non-blank default
        // location must be set.
        if (WeatherSpec.IncludeDaysWithoutEvents && !string.IsNullOrWhiteSpace(WeatherSpec.DefaultLocation))
        {
            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "class", "vibe-pill");
            __builder.AddContent(20, WeatherSpec.DefaultLocation);
            __builder.AddContent(21, " on open days");
            __builder.CloseElement();
        }

        // Graphics take precedence, so when both hourly flags are set only the graphics pill
        // appears.
        if (WeatherSpec.ShowHourlyGraphics)
        {
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "vibe-pill");
            __builder.AddContent(24, UseColorfulGraphics ? "colorful hourly graphics" : "hourly graphics");
            __builder.CloseElement();
        }
        else if (WeatherSpec.ShowHourly)
        {
            __builder.AddMarkupContent(25, "<span class=\"vibe-pill\">hourly</span>");
        }

        __builder.OpenElement(26, "button");
        __builder.AddAttribute(27, "class", "vibe-btn");
        // The button calls LoadAsync directly and leaves _loadedKey unchanged, so refreshing
        // always fetches, even when the settings are the same.
        __builder.AddAttribute(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(LoadAsync)));
        // Disabling the button while loading prevents a second click from starting an overlapping
        // fetch.
        __builder.AddAttribute(29, "disabled", _loading);
        __builder.AddContent(30, _loading ? "Refreshing..." : "Refresh");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        if (_loading)
        {
            __builder.AddMarkupContent(31, "<div class=\"vibe-loading\">Reading calendar and weather...</div>");
        }
        else if (_result is null)
        {
            __builder.AddMarkupContent(32, "<div class=\"vibe-alert vibe-alert--error\">Couldn't load the calendar weather app.</div>");
        }
        else
        {
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "host-weather__status");
            __builder.OpenElement(35, "div");
            __builder.OpenElement(36, "strong");
            __builder.AddContent(37, _result.Status);
            __builder.CloseElement();
            // The profile line appears only when a path is present; the name is printed as it is,
            // even if empty.
            if (!string.IsNullOrWhiteSpace(_result.ProfilePath))
            {
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "vibe-muted");
                __builder.AddContent(40, "Profile: ");
                __builder.AddContent(41, _result.ProfileName);
                __builder.AddMarkupContent(42, " · ");
                __builder.AddContent(43, _result.ProfilePath);
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
            // At most five warnings are shown, and any beyond the fifth are not displayed.
            foreach (var warning in _result.Warnings.Take(5))
            {
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "vibe-alert vibe-alert--warn");
                __builder.AddContent(46, warning);
                __builder.CloseElement();
            }

            if (_result.Days.Count == 0)
            {
                __builder.OpenElement(47, "div");
                __builder.AddAttribute(48, "class", "vibe-empty vibe-empty--inline");
                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "vibe-empty__icon");
                __builder.AddContent(51, App.Icon);
                __builder.CloseElement();
                __builder.AddMarkupContent(52, "\r\n                ");
                __builder.AddMarkupContent(53, "<h2>No forecast stops yet</h2>\r\n                ");
                __builder.AddMarkupContent(54, "<p class=\"vibe-muted\">Add locations to upcoming SwarmMarshal calendar events, then refresh.</p>");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "host-weather__cards");
                foreach (var day in _result.Days)
                {
                    __builder.OpenElement(57, "article");
                    __builder.AddAttribute(58, "class", "host-weather__card");
                    __builder.OpenElement(59, "div");
                    __builder.AddAttribute(60, "class", "host-weather__date");
                    __builder.OpenElement(61, "span");
                    // Weekday abbreviation, then month and day on the next line, both formatted
                    // with the current culture.
                    __builder.AddContent(62, day.Date.ToString("ddd"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(63, "\r\n                            ");
                    __builder.OpenElement(64, "strong");
                    __builder.AddContent(65, day.Date.ToString("MMM d"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(66, "\r\n                        ");
                    __builder.OpenElement(67, "div");
                    __builder.AddAttribute(68, "class", "host-weather__main");
                    __builder.OpenElement(69, "h3");
                    __builder.AddContent(70, day.Location);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(71, "\r\n                            ");
                    __builder.OpenElement(72, "p");
                    __builder.AddAttribute(73, "class", "vibe-muted");
                    __builder.AddContent(74, day.EventTitle);
                    __builder.AddMarkupContent(75, " · ");
                    // The "t" format is the culture's short time pattern for the event's start.
                    __builder.AddContent(76, day.StartLocal.ToString("t"));
                    __builder.CloseElement();
                    // The resolved name is shown only when it differs from the entered one
                    // ignoring case, so "paris" resolved as "Paris" adds no line.
                    if (!string.Equals(day.Location, day.ResolvedLocation, StringComparison.OrdinalIgnoreCase))
                    {
                        __builder.OpenElement(77, "p");
                        __builder.AddAttribute(78, "class", "vibe-muted");
                        __builder.AddContent(79, "Resolved as ");
                        __builder.AddContent(80, day.ResolvedLocation);
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.AddMarkupContent(81, "\r\n                        ");
                    __builder.OpenElement(82, "div");
                    __builder.AddAttribute(83, "class", "host-weather__forecast");
                    __builder.OpenElement(84, "strong");
                    __builder.AddContent(85, day.Summary);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(86, "\r\n                            ");
                    __builder.OpenElement(87, "span");
                    __builder.AddContent(88, FormatTemp(day.HighF));
                    __builder.AddContent(89, " / ");
                    __builder.AddContent(90, FormatTemp(day.LowF));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(91, "\r\n                            ");
                    __builder.OpenElement(92, "span");
                    __builder.AddContent(93, FormatPrecip(day.PrecipitationProbability));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (day.Hourly.Count > 0)
                    {
                        __builder.OpenElement(94, "div");
                        __builder.AddAttribute(95, "class", "host-weather__hours");
                        __builder.AddAttribute(96, "aria-label", "Hourly forecast");
                        foreach (var hour in day.Hourly)
                        {
                            __builder.OpenElement(97, "span");
                            __builder.AddAttribute(98, "class", HourClass(hour.Summary));
                            // The tooltip joins summary and precipitation, for example "Light
                            // rain, 40% precip".
                            __builder.AddAttribute(99, "title", hour.Summary + ", " + FormatPrecip(hour.PrecipitationProbability));
                            __builder.OpenElement(100, "b");
                            // The "htt" pattern gives hour and designator, for example "3PM",
                            // which is lowered to "3pm".
                            __builder.AddContent(101, hour.TimeLocal.ToString("htt").ToLowerInvariant());
                            __builder.CloseElement();
                            if (WeatherSpec.ShowHourlyGraphics)
                            {
                                __builder.OpenElement(102, "span");
                                __builder.AddAttribute(103, "class", "host-weather__hour-icon");
                                __builder.AddAttribute(104, "aria-label", hour.Summary);
                                __builder.AddContent(105, WeatherGlyph(hour.Summary, UseColorfulGraphics));
                                __builder.CloseElement();
                            }

                            __builder.OpenElement(106, "span");
                            __builder.AddContent(107, FormatTemp(hour.TemperatureF));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// The parameter must be supplied: the render, the settings key and WeatherSpec all read App
    /// without a null check.
    /// </summary>
    [Parameter, EditorRequired]
    public VibeAppDefinition App { get; set; } = null!;

    [Inject] private ICalendarWeatherProvider Weather { get; set; } = null!;
    /// <summary>
    /// When the app has no calendar weather spec, a new one is built on each access with only Title
    /// set, so its other values are that type's defaults.
    /// </summary>
    private VibeCalendarWeatherSpec WeatherSpec => App.CalendarWeather ?? new VibeCalendarWeatherSpec { Title = App.Name };
    private int Days => Math.Clamp(WeatherSpec.Days, 1, 16);
    /// <summary>
    /// A value from the app's function settings, looked up under three key spellings, wins over the
    /// spec's graphic style; the spec's style is used only when GetString returns null.
    /// </summary>
    private string? WeatherIconStyle => VibeFunctionSettings.GetString(App, "weather.hourly_icon_style", "weather.icon_style", "weather.hourlyIconStyle") ?? WeatherSpec.WeatherGraphicStyle;
    /// <summary>
    /// True only for "colorful", "apple-like" or "ios" in any case, so a null or any other style
    /// gives the plain glyphs.
    /// </summary>
    private bool UseColorfulGraphics => string.Equals(WeatherIconStyle, "colorful", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(WeatherIconStyle, "apple-like", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(WeatherIconStyle, "ios", StringComparison.OrdinalIgnoreCase);

    protected override async Task OnParametersSetAsync()
    {
        // The key includes the app's update time in ticks, so saving an edited app definition
        // reloads even when the listed settings look the same.
        var key = $"{App.Id}:{App.UpdatedUtc.Ticks}:{WeatherSpec.Days}:{WeatherSpec.IncludeDaysWithoutEvents}:{WeatherSpec.DefaultLocation}:{WeatherSpec.ShowHourly}:{WeatherSpec.ShowHourlyGraphics}:{WeatherIconStyle}";
        if (_loadedKey == key)
        {
            return;
        }

        // The key is stored before awaiting, so a repeated parameter set with the same key during
        // the fetch returns early instead of starting a second load.
        _loadedKey = key;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // ComponentBase re-renders when the awaited fetch yields and again when the task
        // completes, so this flag is what shows the loading text and disables the button in
        // between.
        _loading = true;
        try
        {
            _result = await Weather.GetForecastAsync(WeatherSpec);
        }
        catch (Exception ex)
        {
            // Any exception leaves _result null, which the render shows as the error alert; the
            // full exception text goes only to the log file.
            _result = null;
            MauiProgram.LogToFile($"CalendarWeatherApp load failed: {ex}");
        }
        finally
        {
            // Runs on success and failure alike, so the button is always enabled again.
            _loading = false;
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 72.5 shows "72 F" and 73.5 shows "74 F";
    /// null shows "--".
    /// </summary>
    private static string FormatTemp(double? value)
        => value.HasValue ? $"{Math.Round(value.Value):0} F" : "--";

    /// <summary>
    /// For example 40 gives "40% precip", and null gives "precip --".
    /// </summary>
    private static string FormatPrecip(int? value)
        => value.HasValue ? $"{value}% precip" : "precip --";

    /// <summary>
    /// With graphics on and colorful style, "Light rain" gives "host-weather__hour
    /// host-weather__hour--graphic host-weather__hour--colorful host-weather__hour--rain"; with
    /// graphics off, only the base class.
    /// </summary>
    private string HourClass(string summary)
        => WeatherSpec.ShowHourlyGraphics
            ? "host-weather__hour host-weather__hour--graphic " + (UseColorfulGraphics ? "host-weather__hour--colorful " : string.Empty) + "host-weather__hour--" + WeatherGraphicClass(summary)
            : "host-weather__hour";

    /// <summary>
    /// The first matching keyword wins, so the order of checks decides mixed summaries:
    /// "Thunderstorm with rain" is storm, "Rain and snow" is snow, "Clearing clouds" is cloud, and
    /// text with no keyword is mixed.
    /// </summary>
    private static string WeatherGraphicClass(string summary)
    {
        var text = summary.ToLowerInvariant();
        if (text.Contains("thunder", StringComparison.Ordinal)) return "storm";
        if (text.Contains("snow", StringComparison.Ordinal)) return "snow";
        if (text.Contains("rain", StringComparison.Ordinal) || text.Contains("drizzle", StringComparison.Ordinal)) return "rain";
        if (text.Contains("fog", StringComparison.Ordinal)) return "fog";
        if (text.Contains("cloud", StringComparison.Ordinal)) return "cloud";
        if (text.Contains("clear", StringComparison.Ordinal)) return "clear";
        if (text.Contains("unavailable", StringComparison.Ordinal)) return "unavailable";
        return "mixed";
    }

    private static string WeatherGlyph(string summary, bool colorful)
        => WeatherGraphicClass(summary) switch
        {
            "clear" => colorful ? "☀\uFE0F" : "☀",
            "cloud" => colorful ? "🌤\uFE0F" : "☁",
            "fog" => colorful ? "🌫\uFE0F" : "≋",
            "rain" => colorful ? "🌧\uFE0F" : "☔",
            "snow" => colorful ? "🌨\uFE0F" : "❄",
            "storm" => colorful ? "⛈\uFE0F" : "⚡",
            "unavailable" => colorful ? "❔" : "?",
            _ => colorful ? "🌈" : "•"
        };
}
