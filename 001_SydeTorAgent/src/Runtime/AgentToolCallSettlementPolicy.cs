
namespace SydeTor.Agent.Runtime;

/// <summary>Determines whether a durable history has no outstanding model tool call.</summary>
/// <remarks>
/// A turn is a resumable work unit. A pause between started and completed can be the harness stopping before an
/// observation exists, so reconstruction must continue that exact model call rather than restart the user as if
/// the request reached the runtime for the first time.
/// </remarks>
public static class AgentToolCallSettlementPolicy
{
    /// <summary>True only when every started tool call has exactly one non-dispatched or observed completion.</summary>
    public static bool IsSettled(IReadOnlyList<TurnEvent> events)
    {
        // Calls are keyed by turn id and call id together, so the same call id may recur in
        // different turns.
        var opened = new HashSet<(string TurnId, string Id)>();
        var started = 0;
        foreach (var item in events)
        {
            if (item is ToolCallStarted call)
            {
                started++;
                // A repeated start of an open call makes the history unsettled.
                if (!opened.Add((call.TurnId, call.ToolCallId))) return false;
            }
            if (item is ToolCallCompleted completed)
            {
                // A completion with no open start is rejected, and so is a dispatched call that
                // completed with an error.
                if (!opened.Remove((completed.TurnId, completed.ToolCallId))
                    || (completed.IsError && completed.WasDispatched)) return false;
            }
        }
        // A history with no tool calls, including an empty list, is never settled.
        return started > 0 && opened.Count == 0;
    }
}
