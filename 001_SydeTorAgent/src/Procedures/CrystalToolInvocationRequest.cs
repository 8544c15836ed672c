using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Registry invocation request without workspace authority.
/// </summary>
public sealed record CrystalToolInvocationRequest(
    string StepId,
    string ToolId,
    string InvocationId,
    JsonObject Arguments,
    CrystalSideEffect DeclaredSideEffect,
    CrystalSideEffect EffectiveSideEffect,
    int TimeoutSeconds);
