using SydeTor.Vibes.Models;

namespace Vibes.App.Services;

/// <summary>
/// Weather for the places on the user's upcoming calendar, one forecast per day.
/// </summary>
public interface ICalendarWeatherProvider
{
    Task<CalendarWeatherResult> GetForecastAsync(VibeCalendarWeatherSpec spec, CancellationToken ct = default);
}
