using System.Text.Json;
using SydeTor.Agent;
using SydeTor.Skills;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Tool ids of the native-hub assistant's agent tools.
/// </summary>
public static class VibeAssistantToolIds
{
    /// <summary>
    /// Tool ids are matched as strings, so renaming one breaks any reference that uses the old id.
    /// </summary>
    public const string ListApps = "assistant.list_apps";
    public const string GetAppSchema = "assistant.get_app_schema";
    public const string QueryAppRecords = "assistant.query_app_records";
}
