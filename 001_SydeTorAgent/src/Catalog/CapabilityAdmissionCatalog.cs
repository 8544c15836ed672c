namespace SydeTor.Agent.Catalog;

/// <summary>
/// Defaults shared by capability admission manifests.
/// </summary>
public static class CapabilityAdmissionCatalog
{
    /// <summary>
    /// The binding derived from the admitted profiles and acting principals, independent of their
    /// order: for example "profiles=&lt;id&gt;;actors=interactive".
    /// </summary>
    public static string DefaultProfileBinding(IReadOnlyCollection<Guid> agentProfileIds, IReadOnlyCollection<string> actingAgentIds)
    {
        ArgumentNullException.ThrowIfNull(agentProfileIds);
        ArgumentNullException.ThrowIfNull(actingAgentIds);
        return "profiles=" + string.Join(",", agentProfileIds.Distinct().Order().Select(id => id.ToString("D")))
            + ";actors=" + string.Join(",", actingAgentIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
    }
}
