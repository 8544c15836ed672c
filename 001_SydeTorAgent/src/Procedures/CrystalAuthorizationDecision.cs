/*
 * Answers one step's authorization; only Allowed is required.
 */
namespace SydeTor.Agent.Procedures;

public sealed record CrystalAuthorizationDecision(
    bool Allowed,
    string? Reason = null,
    bool IsCallerPermissionError = false);
