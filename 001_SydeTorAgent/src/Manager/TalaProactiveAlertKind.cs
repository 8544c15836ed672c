/*
 * Lists the proactive alert kinds with fixed numbers 0 to 5: attention, decisions, calendar
 * events, message watches and task results.
 */
using System.Security.Cryptography;

namespace SydeTor.Agent.Manager;

public enum TalaProactiveAlertKind
{
    AgentAttention = 0,
    PendingDecision = 1,
    UpcomingCalendarEvent = 2,
    MessageWatchTriggered = 3,
    ScheduledTaskCompleted = 4,
    ScheduledTaskFailed = 5,
}
