using System.Security.Cryptography;
using SydeTor.Abstractions;
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Learning;

/// <summary>
/// The deterministic, secret-free compatibility fingerprint for learned routine
/// outcomes. This is not human preference learning and never stores raw secrets:
/// it hashes only allowlist/safety-relevant facts such as bindings, tools,
/// known preconditions and already-redacted presentation corrections.
/// </summary>
public sealed record AgentRoutineLearningContext(
    AgentProcedureKey Key,
    string BindingFingerprint,
    string ToolFingerprint,
    string PreconditionsFingerprint,
    AgentRoutineSafetyFingerprint Safety)
{
    /// <summary>
    /// Optional and set only through an initializer. Record equality still compares it, so a
    /// context with a null route never equals one that carries a route hash.
    /// </summary>
    public string? ProfileRouteFingerprint { get; init; }
}

/// <summary>
/// Record equality compares all four values, so a change in any one safety fact makes the
/// fingerprints unequal.
/// </summary>
public sealed record AgentRoutineSafetyFingerprint(
    string Authority,
    string Privacy,
    string Delivery,
    string NoSend);
