namespace SydeTor.Agent.Runtime;

/// <summary>
/// Outcome of a pre-flight check. <c>Allowed=false</c> blocks the invoke;
/// <c>RequiresApproval=true</c> marks an allowed invoke that needs approval.
/// </summary>
public sealed record ToolGuardDecision(bool Allowed, string? BlockReason, bool RequiresApproval = false)
{
    public static ToolGuardDecision Allow() => new(true, null, false);
    public static ToolGuardDecision Block(string reason) => new(false, reason, false);
    /// <summary>
    /// Escalate keeps Allowed true, so the invoke is not blocked, and it carries the reason in
    /// BlockReason.
    /// </summary>
    public static ToolGuardDecision Escalate(string reason) => new(true, reason, true);
}
