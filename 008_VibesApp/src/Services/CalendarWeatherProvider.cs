/*
 * Turns a weather spec into per-day forecasts for the spec's default location. GetForecastAsync
 * clamps the day count and returns early with warnings when default-location days aren't requested
 * or no default location is set. Otherwise it geocodes that location to a single place and asks
 * for daily and hourly series. ForecastAsync walks the daily arrays by index and gives each day
 * the three-hourly readings from ReadHours that fall on its date. Double, Int and Describe pull
 * single values out of the series and turn weather codes into words.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SydeTor.Vibes.Models;

namespace Vibes.App.Services;

/// <summary>One forecast stop: the day, the calendar event that puts the user somewhere, and that place's weather.</summary>
public sealed record CalendarWeatherDay(
    DateTime Date,
    string Location,
    string EventTitle,
    DateTime StartLocal,
    string ResolvedLocation,
    string Summary,
    double? HighF,
    double? LowF,
    int? PrecipitationProbability,
    IReadOnlyList<CalendarWeatherHour> Hourly);

/// <summary>One hour of a day's forecast.</summary>
public sealed record CalendarWeatherHour(DateTime TimeLocal, string Summary, double? TemperatureF, int? PrecipitationProbability);

/// <summary>
/// Forecasts from the keyless Open-Meteo service (geocoding, then a daily forecast of up to 16 days
/// in Fahrenheit). Days come from the calendar's event locations; days without events use the
/// spec's default location when it asks for them. No SwarmMarshal calendar can be read on this
/// computer, so only the default-location days are forecast and the result says so. Failures are
/// reported as warnings, never thrown. The two addresses can be overridden with the
/// Vibes_WEATHER_GEOCODING_URL and Vibes_WEATHER_FORECAST_URL settings so runs can point at a different host.
/// </summary>
public sealed class CalendarWeatherProvider : ICalendarWeatherProvider
{
    /// <summary>
    /// Read from the environment on every access. Setting treats an unset or whitespace-only
    /// variable as absent, so an empty value still gives the public address.
    /// </summary>
    private static string GeocodingUrl => Setting("Vibes_WEATHER_GEOCODING_URL", "https://geocoding-api.open-meteo.com/v1/search");
    private static string ForecastUrl => Setting("Vibes_WEATHER_FORECAST_URL", "https://api.open-meteo.com/v1/forecast");

    private static string Setting(string name, string fallback)
    {
        var env = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(env) ? fallback : env;
    }

    private readonly IHttpClientFactory _httpClientFactory;

    public CalendarWeatherProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<CalendarWeatherResult> GetForecastAsync(VibeCalendarWeatherSpec spec, CancellationToken ct = default)
    {
        // Limits the request to between 1 and 16 days. For example, 30 becomes 16, and 0 or a
        // negative count becomes 1.
        var days = Math.Clamp(spec.Days, 1, 16);
        // The calendar warning always comes first, because no event locations are read here; later
        // warnings are appended after it.
        var warnings = new List<string> { $"No {spec.CalendarSource} calendar was found on this computer, so no event locations could be read." };
        var forecast = new List<CalendarWeatherDay>();

        // Without default-location days there is nothing to forecast, so an empty list comes back
        // and no request is made.
        if (!spec.IncludeDaysWithoutEvents)
            return new CalendarWeatherResult("", "", "No calendar events to forecast", forecast, warnings);
        if (string.IsNullOrWhiteSpace(spec.DefaultLocation))
        {
            warnings.Add("Set a default location to forecast days without events.");
            return new CalendarWeatherResult("", "", "No calendar events to forecast", forecast, warnings);
        }

        try
        {
            // A client named after this class, so any settings registered under that name with the
            // factory apply.
            var http = _httpClientFactory.CreateClient(nameof(CalendarWeatherProvider));
            var place = await GeocodeAsync(http, spec.DefaultLocation.Trim(), ct).ConfigureAwait(false);
            if (place is null)
            {
                warnings.Add($"Couldn't find the place \"{spec.DefaultLocation}\".");
                return new CalendarWeatherResult("", "", "Location not found", forecast, warnings);
            }
            // The list is filled only after both requests succeed, so an exception leaves it
            // empty.
            forecast.AddRange(await ForecastAsync(http, place.Value, spec, days, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only HTTP failures, timeouts or cancellations, and malformed JSON become a warning
            // here; other exception types reach the caller.
            warnings.Add("Couldn't reach the weather service: " + ex.Message);
            return new CalendarWeatherResult("", "", "Weather unavailable", forecast, warnings);
        }

        // The count is the number of days the service returned.
        return new CalendarWeatherResult("", "", $"Forecast for the next {forecast.Count} days", forecast, warnings);
    }

    private static async Task<(string Name, double Latitude, double Longitude)?> GeocodeAsync(HttpClient http, string location, CancellationToken ct)
    {
        // count=1 asks for only the best match, and escaping keeps spaces and commas in the
        // location intact within the query string.
        var url = $"{GeocodingUrl}?count=1&name={Uri.EscapeDataString(location)}";
        var json = await http.GetFromJsonAsync<JsonElement>(url, ct).ConfigureAwait(false);
        // A missing results property or an empty array means the place wasn't found, which is
        // signalled by null.
        if (!json.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
            return null;
        var first = results[0];
        // Joins whichever of the three fields are present. For example, name Springfield, admin1
        // Illinois and no country give "Springfield, Illinois".
        var name = string.Join(", ", new[] { "name", "admin1", "country" }
            .Select(p => first.TryGetProperty(p, out var v) ? v.GetString() : null)
            .Where(v => !string.IsNullOrWhiteSpace(v)));
        return (name, first.GetProperty("latitude").GetDouble(), first.GetProperty("longitude").GetDouble());
    }

    private static async Task<List<CalendarWeatherDay>> ForecastAsync(
        HttpClient http, (string Name, double Latitude, double Longitude) place, VibeCalendarWeatherSpec spec, int days, CancellationToken ct)
    {
        // Invariant formatting keeps the coordinates dot-separated, for example 48.85 rather than
        // 48,85 under a comma-decimal culture. timezone=auto makes the returned times local to the
        // place.
        var url = FormattableString.Invariant(
            $"{ForecastUrl}?latitude={place.Latitude}&longitude={place.Longitude}&forecast_days={days}&timezone=auto&temperature_unit=fahrenheit&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max&hourly=weather_code,temperature_2m,precipitation_probability");
        var json = await http.GetFromJsonAsync<JsonElement>(url, ct).ConfigureAwait(false);
        var daily = json.GetProperty("daily");
        var hourly = json.GetProperty("hourly");
        // Hourly data is always requested but is parsed only when the spec shows it; otherwise
        // every day gets an empty hourly list.
        var hours = spec.ShowHourly ? ReadHours(hourly) : [];

        var result = new List<CalendarWeatherDay>();
        var dates = daily.GetProperty("time");
        for (var i = 0; i < dates.GetArrayLength(); i++)
        {
            // Each date parses to midnight and is reused as the start time, paired with the title
            // "No events".
            var date = DateTime.Parse(dates[i].GetString()!, CultureInfo.InvariantCulture);
            // The daily value arrays run parallel to time, so index i selects this day's code,
            // high, low and precipitation chance.
            result.Add(new CalendarWeatherDay(
                date,
                spec.DefaultLocation!.Trim(),
                "No events",
                date,
                place.Name,
                Describe(Int(daily, "weather_code", i)),
                Double(daily, "temperature_2m_max", i),
                Double(daily, "temperature_2m_min", i),
                Int(daily, "precipitation_probability_max", i),
                hours.Where(h => h.TimeLocal.Date == date.Date).ToList()));
        }
        return result;
    }

    /// <summary>Every third hour of the forecast, from midnight.</summary>
    private static List<CalendarWeatherHour> ReadHours(JsonElement hourly)
    {
        var times = hourly.GetProperty("time");
        var hours = new List<CalendarWeatherHour>();
        // Stepping by three from index 0 keeps 00:00, 03:00, 06:00 and so on when the series
        // starts at midnight, which gives eight readings per day.
        for (var i = 0; i < times.GetArrayLength(); i += 3)
        {
            hours.Add(new CalendarWeatherHour(
                DateTime.Parse(times[i].GetString()!, CultureInfo.InvariantCulture),
                Describe(Int(hourly, "weather_code", i)),
                Double(hourly, "temperature_2m", i),
                Int(hourly, "precipitation_probability", i)));
        }
        return hours;
    }

    /// <summary>
    /// A missing series, or an entry that isn't a number (such as JSON null), gives null instead of
    /// a value.
    /// </summary>
    private static double? Double(JsonElement series, string name, int index)
        => series.TryGetProperty(name, out var values) && values[index].ValueKind == JsonValueKind.Number ? values[index].GetDouble() : null;

    /// <summary>
    /// The cast truncates toward zero, so 61.0 becomes 61 and 2.7 becomes 2; null stays null.
    /// </summary>
    private static int? Int(JsonElement series, string name, int index)
        => Double(series, name, index) is { } value ? (int)value : null;

    /// <summary>Words for a WMO weather code.</summary>
    private static string Describe(int? code) => code switch
    {
        null => "Forecast unavailable",
        0 => "Clear",
        1 or 2 => "Partly cloudy",
        3 => "Cloudy",
        45 or 48 => "Fog",
        >= 51 and <= 57 => "Drizzle",
        >= 61 and <= 67 or >= 80 and <= 82 => "Rain",
        >= 71 and <= 77 or 85 or 86 => "Snow",
        >= 95 => "Thunderstorm",
        _ => "Mixed",
    };
}
