/*
 * Immutable record holding one profile's weather days, a status string and warning messages.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Vibes.App.Services;

public sealed record CalendarWeatherResult(
    string ProfileName,
    string ProfilePath,
    string Status,
    IReadOnlyList<CalendarWeatherDay> Days,
    IReadOnlyList<string> Warnings);
