/*
 * Stand-in for the keyless weather service the calendar weather app reads (Open-Meteo's place search and forecast),
 * which can't be reached here. It listens on 127.0.0.1 (setting WEATHER_STANDIN_PORT or --port, 11480 by default)
 * and answers the two requests CalendarWeatherProvider makes:
 *  - GET /v1/search?name=&count= finds places in its gazetteer (places.tsv beside it) whose name starts with the text
 *    before the first comma, case ignored; {"results": [...]} with name, admin1, country, latitude and longitude, or
 *    {} when none matches;
 *  - GET /v1/forecast?latitude=&longitude=&forecast_days=&timezone=&temperature_unit=&daily=&hourly= gives the days
 *    asked from today at the place (timezone auto: the offset of its longitude), each field listed in daily and hourly.
 * There is no canned forecast: every hour is worked out from the coordinates and the date, with a seasonal climate by
 * latitude, a day-to-night swing and a wetness drawn from a hash of place, day and hour; the daily fields are the
 * hours' highs, lows, highest precipitation chance and most severe weather code.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("WEATHER_STANDIN_");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var port = builder.Configuration.GetValue("port", 11480);
var places = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "places.tsv")).Skip(1)
    .Select(line => line.Split('\t')).ToList();

var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapGet("/v1/search", (string? name, int? count) =>
{
    var wanted = (name ?? "").Split(',')[0].Trim();
    var found = places.Where(p => wanted.Length > 1 && p[0].StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
        .Take(Math.Max(count ?? 10, 1))
        .Select(p => (JsonNode)new JsonObject
        {
            ["name"] = p[0],
            ["admin1"] = p[1].Length > 0 ? p[1] : null,
            ["country"] = p[2],
            ["latitude"] = double.Parse(p[3], CultureInfo.InvariantCulture),
            ["longitude"] = double.Parse(p[4], CultureInfo.InvariantCulture),
        }).ToArray();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} search \"{name}\": {found.Length} found");
    return Results.Json(found.Length == 0 ? new JsonObject() : new JsonObject { ["results"] = new JsonArray(found) });
});

app.MapGet("/v1/forecast", (double? latitude, double? longitude, int? forecast_days, string? timezone, string? temperature_unit, string? daily, string? hourly) =>
{
    if (latitude is not (>= -90 and <= 90) || longitude is not (>= -180 and <= 180))
        return Error("Latitude and longitude must be given, within -90..90 and -180..180.");
    var days = forecast_days ?? 7;
    if (days is < 0 or > 16) return Error("Forecast days is invalid. Allowed range 0 to 16.");
    var dailyFields = Fields(daily);
    var hourlyFields = Fields(hourly);
    var unknown = dailyFields.Except(Weather.DailyFields).Concat(hourlyFields.Except(Weather.HourlyFields)).FirstOrDefault();
    if (unknown is not null) return Error($"Cannot initialize WeatherVariable from invalid String value {unknown}.");

    var offset = timezone == "auto" ? TimeSpan.FromHours(Math.Round(longitude.Value / 15)) : TimeSpan.Zero;
    var today = (DateTime.UtcNow + offset).Date;
    var fahrenheit = temperature_unit == "fahrenheit";
    var hours = Enumerable.Range(0, days * 24)
        .Select(i => Weather.Hour(latitude.Value, longitude.Value, today.AddHours(i), fahrenheit)).ToList();

    var body = new JsonObject { ["latitude"] = latitude, ["longitude"] = longitude, ["utc_offset_seconds"] = (int)offset.TotalSeconds };
    if (dailyFields.Length > 0)
    {
        var byDay = hours.Chunk(24).ToList();
        var series = new JsonObject { ["time"] = Array(byDay.Select(d => d[0].Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) };
        foreach (var field in dailyFields)
            series[field] = Array(byDay.Select(d => Weather.Daily(field, d)));
        body["daily"] = series;
    }
    if (hourlyFields.Length > 0)
    {
        var series = new JsonObject { ["time"] = Array(hours.Select(h => h.Time.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture))) };
        foreach (var field in hourlyFields)
            series[field] = Array(hours.Select(h => Weather.Hourly(field, h)));
        body["hourly"] = series;
    }
    Console.WriteLine(FormattableString.Invariant($"{DateTime.Now:HH:mm:ss} forecast {latitude},{longitude}: {days} days, daily {dailyFields.Length} fields, hourly {hourlyFields.Length} fields"));
    return Results.Json(body);
});

Console.WriteLine($"Weather stand-in (place search and forecast) on http://127.0.0.1:{port}");
app.Run();

static string[] Fields(string? list) => (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

static JsonArray Array<T>(IEnumerable<T> values) => new(values.Select(v => JsonValue.Create(v)).ToArray<JsonNode?>());

static IResult Error(string reason) => Results.Json(new JsonObject { ["error"] = true, ["reason"] = reason }, statusCode: 400);

record WeatherHour(DateTime Time, double Temperature, int PrecipitationProbability, int WeatherCode);

static class Weather
{
    public static readonly string[] DailyFields = ["weather_code", "temperature_2m_max", "temperature_2m_min", "precipitation_probability_max"];
    public static readonly string[] HourlyFields = ["weather_code", "temperature_2m", "precipitation_probability"];

    /// <summary>
    /// Mean temperature (°C) by latitude and season (warmest late July north of the equator, late January south of it),
    /// moved up to ±4 °C a day by the day's hash; the swing is widest on dry days and peaks at 15:00. Wetness is the
    /// day's hash with a little of the hour's, and sets the precipitation chance and the weather code.
    /// </summary>
    public static WeatherHour Hour(double latitude, double longitude, DateTime time, bool fahrenheit)
    {
        var day = Hash(latitude, longitude, time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var wet = Math.Clamp(day + (Hash(latitude, longitude, time.ToString("O", CultureInfo.InvariantCulture)) - 0.5) * 0.3, 0, 1);
        var season = Math.Cos(2 * Math.PI * (time.DayOfYear - 200) / 365.25) * Math.Sign(latitude);
        var mean = 28 - 0.4 * Math.Abs(latitude) + 0.22 * Math.Abs(latitude) * season + (day - 0.5) * 8;
        var celsius = mean + (5 - 3 * day) * Math.Cos(2 * Math.PI * (time.Hour - 15) / 24);
        var chance = (int)Math.Round(wet < 0.5 ? wet * 20 : Math.Min((wet - 0.5) * 200, 100));
        var code = wet switch
        {
            < 0.3 => 0,
            < 0.5 => 2,
            < 0.65 => 3,
            < 0.7 => 45,
            < 0.8 => celsius <= 0 ? 71 : 53,
            < 0.95 => celsius <= 0 ? 73 : 63,
            _ => celsius <= 0 ? 75 : celsius > 15 ? 95 : 65,
        };
        return new WeatherHour(time, Math.Round(fahrenheit ? celsius * 9 / 5 + 32 : celsius, 1), chance, code);
    }

    public static double Hourly(string field, WeatherHour hour) => field switch
    {
        "weather_code" => hour.WeatherCode,
        "temperature_2m" => hour.Temperature,
        _ => hour.PrecipitationProbability,
    };

    public static double Daily(string field, WeatherHour[] day) => field switch
    {
        "weather_code" => day.Max(h => h.WeatherCode),
        "temperature_2m_max" => day.Max(h => h.Temperature),
        "temperature_2m_min" => day.Min(h => h.Temperature),
        _ => day.Max(h => h.PrecipitationProbability),
    };

    /// <summary>A number in [0, 1) from the place and the text of a day or hour.</summary>
    private static double Hash(double latitude, double longitude, string when)
        => BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant($"{latitude:F2},{longitude:F2},{when}")))) / 4294967296.0;
}
