/*
 * Holds one system event's provider, ID, level, local time and message as plain strings.
 */
namespace Vibes.App.Services;

public sealed record SystemEventInfo(
    string Provider,
    string EventId,
    string Level,
    string TimeLocal,
    string Message);
