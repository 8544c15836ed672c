namespace SydeTor.Services.AgentTools;

/// <summary>
/// Open-time discovery tools that broker service metadata without disclosing or executing a
/// service implementation. <see cref="Call"/> remains the apply-time half of that same
/// authority cut; its own handler always re-searches before dispatching.
/// </summary>
public static class ServiceCatalogToolIds
{
    /// <summary>
    /// These strings are the tool identifiers. Changing one renames that tool for every caller that
    /// addresses it by id.
    /// </summary>
    public const string Search = "catalog.search_services";
    public const string Call = "catalog.call_service";
    public const string Add = "catalog.add_service";
    public const string OAuthStartDeviceFlow = "catalog.oauth_start_device_flow";
    public const string OAuthCompleteDeviceFlow = "catalog.oauth_complete_device_flow";
}
