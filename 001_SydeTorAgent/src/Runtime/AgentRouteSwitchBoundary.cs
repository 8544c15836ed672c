using System.Collections.Concurrent;
using Sha256 = System.Security.Cryptography.SHA256;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>Decides whether a requested route switch may become active.</summary>
public sealed record AgentRouteSwitchBoundary(
    AgentRouteSwitch Control,
    Func<RouteSwitchReceipt, CancellationToken, Task<AgentRouteAdmission>> AdmitAsync,
    RouteSwitchReceipt? InitialTarget = null);

/// <summary>What one lane invocation may do at the lane boundary.</summary>
public sealed record AgentRouteAdmission(
    LocalInferenceRoute? Proof = null,
    string? Hold = null,
    bool WaitForLaneBoundary = false);
