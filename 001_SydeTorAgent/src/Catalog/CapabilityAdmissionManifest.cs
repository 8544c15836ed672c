/*
 * A record ties one run's profile, tenant and revision to descriptor hashes, source accounts and
 * model routes.
 */
namespace SydeTor.Agent.Catalog;

/// <summary>
/// Launch-time capability admission manifest.
/// </summary>
public sealed record CapabilityAdmissionManifest(
    string RunId,
    string ProfileBinding,
    string TenantBinding,
    int Revision,
    IReadOnlyDictionary<string, string> DescriptorHashes,
    IReadOnlyList<Guid> SourceAccounts,
    IReadOnlyList<string> ProviderModelRoutes)
{
    /// <summary>
    /// Defaults to an empty list, so an unset value reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<Guid> AgentProfileIds { get; init; } = [];

    /// <summary>
    /// Also empty unless set at construction.
    /// </summary>
    public IReadOnlyList<string> ActingAgentIds { get; init; } = [];
}
