/*
 * Carries the caller's view of business-workspace readiness as a flag, a state token and detail
 * text.
 */
namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Caller-side projection of the Business Workspace readiness: whether the workspace is ready,
/// with a state token, a detail text and an optional candidate version.
/// </summary>
public sealed record CrmBusinessWorkspaceReadiness(
    bool Ready,
    string State,
    string Detail,
    string? CandidateVersion = null)
{
    /// <summary>
    /// This value is not a constructor parameter. It stays 1 unless set with an object initializer
    /// or a with expression.
    /// </summary>
    public int ProtocolVersion { get; init; } = 1;
}
