using SydeTor.Skills;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Tool ids of the CRM-aware agent tools: list the record entities, query records, and the
/// today-agenda.
/// </summary>
public static class VibeCrmToolIds
{
    /// <summary>
    /// These ids share the "vibe.crm_" prefix; keep new CRM tools under it.
    /// </summary>
    public const string ListEntities = "vibe.crm_list_entities";
    public const string Query = "vibe.crm_query";
    public const string TodayAgenda = "vibe.crm_today_agenda";
}
