using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;

namespace Vibes.App.Services;

/// <summary>
/// Background scheduler that runs agent jobs on a daily schedule while the app is open.
/// Checks once per minute; uses TimesOfDay ("HH:mm") and WeekdaysOnly from each
/// agent's Schedule.
/// </summary>
public sealed class VibeAgentScheduler : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;

    public VibeAgentScheduler(IServiceScopeFactory scopes) => _scopes = scopes;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the app a moment to finish services startup before the first tick.
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // With a 60-second delay plus tick duration, a tick can skip a minute, so a scheduled time
        // may occasionally be missed.
        while (!stoppingToken.IsCancellationRequested)
        {
            // One failing tick is logged and the loop keeps going; only cancellation stops it.
            try { await TickAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { MauiProgram.LogToFile($"VibeAgentScheduler tick failed: {ex.Message}"); }

            try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Local time, because schedule times are wall-clock "HH:mm" values; a tick only fires when
        // the current minute matches exactly.
        var now = DateTime.Now;
        var hhmm = now.ToString("HH:mm");
        // WeekdaysOnly treats only Saturday and Sunday as weekend days.
        var isWeekday = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;

        // A fresh scope per tick so scoped services are not held across the whole app lifetime.
        using var scope = _scopes.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IVibeService>();
        var runner = scope.ServiceProvider.GetRequiredService<IVibeAgentRunner>();

        IReadOnlyList<SydeTor.Vibes.Models.VibeAppDefinition> apps =
            await svc.ListAppsAsync(ct).ConfigureAwait(false);

        foreach (var app in apps)
        {
            foreach (var agent in app.Agents)
            {
                if (!agent.Enabled) continue;
                if (agent.LoopType != SydeTor.Vibes.Models.VibeAgentLoopType.Scheduled) continue;
                if (agent.Schedule is null) continue;
                if (agent.Schedule.WeekdaysOnly && !isWeekday) continue;
                // Unparseable entries are compared as trimmed text, so they only match if already
                // written as zero-padded "HH:mm".
                if (!agent.Schedule.TimesOfDay.Any(t => NormalizeTime(t) == hhmm)) continue;
                // Don't re-run an agent that ran within the last few minutes.
                if (agent.LastRunUtc is { } last && (DateTime.UtcNow - last).TotalMinutes < 3) continue;

                MauiProgram.LogToFile($"Scheduler: running agent '{agent.Name}' for app '{app.Slug}' at {hhmm}");
                try
                {
                    // Runs agents one after another; a slow agent delays later agents in the same
                    // tick and can push them past their minute.
                    await runner.RunAsync(app.Id, agent.Id, null, false, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    MauiProgram.LogToFile($"Scheduler: agent '{agent.Name}' failed: {ex.Message}");
                }
            }
        }
    }

    // Accepts "9:00" or "09:00" — normalise to zero-padded HH:mm for comparison.
    private static string NormalizeTime(string t)
    {
        t = t.Trim();
        // For example " 9:5 " parses and becomes "09:05".
        return TimeSpan.TryParse(t, out var ts) ? $"{ts.Hours:D2}:{ts.Minutes:D2}" : t;
    }
}
