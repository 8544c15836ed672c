/*
 * Decides whether every tool call started in an event stream is settled. Each (turn, call id) pair
 * must start once and complete once after its start. No dispatched call may end in error. A stream
 * with no starts is not settled.
 */
namespace SydeTor.Agent.Runtime;

/// <summary>Pure settlement contract for every tool call begun during a boss task.</summary>
public static class AgentToolCallSettlementPolicy
{
    public static bool IsSettled(IReadOnlyList<TurnEvent> events)
    {
        var pending = new HashSet<(string TurnId, string ToolCallId)>(); int started = 0;
        foreach (var item in events)
        {
            if (item is ToolCallStarted begin)
            {
                started++;
                if (!pending.Add((begin.TurnId, begin.ToolCallId))) return false;
                continue;
            }
            if (item is not ToolCallCompleted end) continue;
            if (!pending.Remove((end.TurnId, end.ToolCallId)) || (end.IsError && end.WasDispatched)) return false;
        }
        return started > 0 && pending.Count == 0;
    }
}
