/*
 * Groups numeric and string constants shared by routing code; because every one is const, its
 * value is inlined into the assemblies that reference it, and they must be rebuilt to see a
 * change.
 */
namespace SydeTor.Abstractions.LlmRouting;

public static class LlmJsonRetryLimits
{
    /// <summary>
    /// Bounds in tokens, with the maximum exactly twice the minimum; a value clamped between them
    /// falls in 4096 to 8192 inclusive.
    /// </summary>
    public const int MinimumOutputTokens = 4096;
    public const int MaximumOutputTokens = 8192;
}

public static class LlmRoutePolicyPriorities
{
    /// <summary>
    /// Strictly increasing in the listed order, with gaps between them (550 sits between 500 and
    /// 600), so a new rank can be inserted without renumbering.
    /// </summary>
    public const int Urgency = 150;
    public const int FunctionQuality = 300;
    public const int SubscriptionQuota = 400;
    public const int Budget = 500;
    public const int TimeOfDay = 550;
    public const int RuntimeHealth = 600;
    public const int General = 1000;
}

public static class LlmRoutingAuditEventKinds
{
    /// <summary>
    /// Values are lowercase hyphenated text matched by exact string, so changing one breaks
    /// equality with any stored copy of the old text.
    /// </summary>
    public const string Selection = "selection";
    public const string ExecutionStarted = "execution-started";
    public const string Execution = "execution";
    public const string Recommendation = "recommendation";
    public const string ControlRequested = "control-requested";
    public const string PreferenceChanged = "preference-changed";
    public const string PreferenceCleared = "preference-cleared";
    public const string AutomationChanged = "automation-changed";
    public const string PolicyChanged = "policy-changed";
    public const string OptimizationRun = "optimization-run";
    public const string BenchmarkRun = "benchmark-run";
    public const string RecoveryRun = "recovery-run";
    public const string OnDeviceSetup = "on-device-setup";
    public const string RouteAdmitted = "route-admitted";
    public const string RouteExecuted = "route-executed";
    public const string RouteExecutionFailed = "route-execution-failed";
    public const string RoutePaused = "route-paused";
    public const string SurvivalSetChanged = "survival-set-changed";
    public const string CodingLaneHandOff = "coding-lane-handoff";
}

public static class LlmRoutingAuditFailureScopes
{
    public const string RequestProofOrPolicyGate = "request-proof-or-policy-gate";
    public const string FunctionRouteFailure = "function-route-failure";
}
