/*
 * Fixed string identifiers for the catalog agent tools: search, call and add services, and start
 * or complete an OAuth device flow.
 */
namespace SydeTor.Services.AgentTools;

public static class ServiceCatalogToolIds
{
    public const string Search = "catalog.search_services";
    public const string Call = "catalog.call_service";
    public const string Add = "catalog.add_service";
    public const string OAuthStartDeviceFlow = "catalog.oauth_start_device_flow";
    public const string OAuthCompleteDeviceFlow = "catalog.oauth_complete_device_flow";
}
