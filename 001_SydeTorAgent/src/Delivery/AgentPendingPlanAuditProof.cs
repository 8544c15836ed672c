using System.Text.Json;

namespace SydeTor.Agent.Delivery;

/// <summary>
/// Confirms a rejected-plan signal: the latest verification record must belong
/// to the goal, have failed, and carry an output digest that matches the hash
/// of the pending plan's body.
/// </summary>
public static class AgentPendingPlanAuditProof
{
    public static bool IsRejectedPlan(Guid goalId, string? pendingPlanJson, IEnumerable<string> verificationHistory)
    {
        try
        {
            if (pendingPlanJson is null) return false;
            var entry = verificationHistory.LastOrDefault();
            if (entry is null) return false;
            using var plan = JsonDocument.Parse(pendingPlanJson);
            using var document = JsonDocument.Parse(entry);
            var root = document.RootElement;
            if ((root.TryGetProperty("GoalId", out var camel) || root.TryGetProperty("goalId", out camel))
                && camel.GetGuid() == goalId
                && root.GetProperty("outcome").GetString() == "fail"
                && string.Equals(root.GetProperty("outputDigest").GetString(),
                    AgentPendingPlanResumeExpectation.HashText(plan.RootElement.GetProperty("body").GetString() ?? ""),
                    StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            return false;
        }
    }
}
