/*
 * Turns a finished assistant turn, or a completed background mission, into a
 * TalaTaskMemoryEpisode: a capped fact text, domain tags, a title entity, and related entities and
 * relations built from tool names and result JSON. Callers use ShouldRecordTurn to skip turns that
 * only read data, then call FromTurn, or FromCompletedMission for a mission snapshot. Errored
 * calls are dropped, and FromTurn also drops results that report success false. Tool-name prefixes
 * map to a domain that drives tags, entity types and relation predicates. An optional sanitize
 * function runs on free text before it is flattened to one line and cut.
 */
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Manager;

/// <summary>
/// Converts successful Lanverel app work into durable personal context. The source is the
/// persisted transcript/mission receipt rather than a fulfillment result sent to hosted tools,
/// so a future graph retrieval tool can tell which Lanverel surface actually changed.
/// </summary>
public static class TalaTaskMemoryBuilder
{
    /// <summary>
    /// Upper bound on an episode's fact text, ellipsis included: longer text keeps its first 699
    /// characters plus "…".
    /// </summary>
    public const int MaxFactTextChars = 700;

    /// <summary>
    /// True when a tool returned structured JSON that is explicitly not successful (for example
    /// an agents.send_instruction that could not deliver). Such results should never be counted
    /// as a completed Lanverel change or remembered as an achievement.
    /// </summary>
    public static bool IsSoftFailure(string? resultJson)
    {
        // Empty or whitespace output has no structure to inspect, so it counts as success.
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
            // Arrays or scalars carry no success flag, so only a top-level object is checked.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }

            // Only a real JSON boolean false counts; a missing property, or a string "false",
            // leaves the call treated as successful.
            if (TryGetBooleanPropertyCaseInsensitive(doc.RootElement, "success", out var success)
                && !success)
            {
                return true;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Plain-text tool output — not a structured soft failure.
        }

        return false;
    }

    /// <summary>
    /// Turns that deliberately only read state, or otherwise did not evidence a user-visible
    /// Lanverel app change, should not be remembered as "completed Lanverel tasks".
    /// </summary>
    public static bool ShouldRecordTurn(string userMessage, string finalText, IReadOnlyList<string> successfulToolNames)
    {
        // Both sides of the exchange must have text; a turn with no request or no reply is never
        // stored.
        if (string.IsNullOrWhiteSpace(userMessage) || string.IsNullOrWhiteSpace(finalText))
        {
            return false;
        }

        // With no successful tools there is no evidence that anything changed.
        if (successfulToolNames.Count == 0)
        {
            return false;
        }

        // At least one tool outside TrivialReadOnlyTools is required, however many read-only
        // calls succeeded. So ["chats.list"] and ["chats.list", "chats.read"] are skipped, and
        // ["calendar.create-event"] is recorded.
        return successfulToolNames.Any(t =>
            !string.IsNullOrWhiteSpace(t) && !TrivialReadOnlyTools.Contains(t));
    }

    /// <summary>
    /// Builds a turn episode keyed by the turn row id, so the same turn always yields the same
    /// topic key "tala-turn:" plus 32 hex digits.
    /// </summary>
    public static TalaTaskMemoryEpisode FromTurn(
        Guid turnRowId,
        string userMessage,
        string finalText,
        IReadOnlyList<(string ToolName, string ResultJson, bool IsError)> toolCalls,
        DateTimeOffset observedAtUtc,
        Func<string, string>? sanitize = null)
    {
        // A 200-character request comes back as 179 characters plus "…", with line breaks and tabs
        // turned into spaces.
        var request = CleanText(userMessage, maxChars: 180, sanitize);
        var outcome = CleanText(finalText, maxChars: 240, sanitize);
        // Same success test ShouldRecordTurn relies on: no error flag, no soft failure, and a
        // non-blank name.
        var successful = toolCalls
            .Where(t => !t.IsError && !IsSoftFailure(t.ResultJson) && !string.IsNullOrWhiteSpace(t.ToolName))
            .ToList();
        // Duplicates are removed ignoring case, so "Calendar.create-event" and
        // "calendar.create-event" appear once in the text and tags.
        var toolNames = successful.Select(t => t.ToolName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Every turn carries "tala-task"; one tag per distinct domain follows.
        var tags = new List<string> { "tala-task" };
        foreach (var tool in toolNames)
        {
            AddDomainTag(tool, tags);
        }

        // request is already one line and at most 180 characters, so this only shortens it to 80
        // (79 plus "…").
        var title = string.IsNullOrWhiteSpace(request)
            ? "Tala task"
            : TrimSingleLine(request, maxChars: 80);
        // At most six tool names are listed; with no successful tools the list is empty.
        var turnTaskText =
            $"Request: \"{request}\". " +
            $"Handled on {observedAtUtc:yyyy-MM-dd} via {string.Join(", ", toolNames.Take(6))}. " +
            $"Result: {outcome}";
        if (turnTaskText.Length > MaxFactTextChars)
        {
            turnTaskText = turnTaskText[..(MaxFactTextChars - 1)] + "…";
        }

        var entities = new List<TalaTaskEntityDraft>
        {
            new(title, "event", turnTaskText),
        };
        var relations = new List<TalaTaskRelationDraft>();
        // Seeded with the title so a target label equal to the title does not add a second entity.
        var seenEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { title };

        // Runs over every successful call, not the deduplicated names, so repeated tools can add
        // repeated relations.
        foreach (var call in successful)
        {
            var domain = ClassifyDomain(call.ToolName);
            // Falls back to the domain label when the result JSON names no target, so every call
            // yields some target.
            var target = ExtractTargetLabel(call.ResultJson, sanitize) ?? domain;
            // HashSet.Add returns false for a name already seen (ignoring case), which keeps
            // entity names unique.
            if (!string.IsNullOrWhiteSpace(target) && seenEntities.Add(target))
            {
                entities.Add(new TalaTaskEntityDraft(target, EntityTypeForDomain(domain), $"Updated via {call.ToolName}"));
            }

            // Relations are added even when the entity already existed; only a self-relation to
            // the title is skipped.
            if (!string.IsNullOrWhiteSpace(target) && !string.Equals(target, title, StringComparison.OrdinalIgnoreCase))
            {
                relations.Add(new TalaTaskRelationDraft(title, PredicateForTool(call.ToolName), target));
            }
        }

        return new TalaTaskMemoryEpisode(
            SourceId: $"tala-turn:{turnRowId:N}",
            Title: title,
            FactText: turnTaskText,
            Tags: tags,
            ObservedAtUtc: observedAtUtc,
            Entities: entities,
            Relations: relations);
    }

    /// <summary>
    /// Builds a mission episode keyed by the mission id, using only receipts that were dispatched
    /// and did not error.
    /// </summary>
    public static TalaTaskMemoryEpisode FromCompletedMission(
        ContinualObjectiveSnapshot mission,
        Func<string, string>? sanitize = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // The summary is preferred; the full objective text is used only when the summary is blank
        // after cleaning.
        var objective = CleanText(mission.ObjectiveSummary, maxChars: 100, sanitize);
        if (string.IsNullOrWhiteSpace(objective))
        {
            objective = CleanText(mission.ObjectiveText, maxChars: 100, sanitize);
        }

        var title = string.IsNullOrWhiteSpace(objective) ? "Background task" : TrimSingleLine(objective, maxChars: 80);
        // Tool names are deduplicated ignoring case and capped at six before they are used for
        // text, tags and relations.
        var tools = mission.Receipts
            .Where(r => r.WasDispatched && !r.IsError && !string.IsNullOrWhiteSpace(r.ToolName))
            .Select(r => r.ToolName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
        // LastOutput wins when non-null; a null output falls back to the objective summary.
        var outcome = CleanText(mission.LastOutput ?? mission.ObjectiveSummary, maxChars: 260, sanitize);
        // With no qualifying tools the " using ..." clause is left out entirely.
        var usedTools = tools.Count == 0 ? string.Empty : " using " + string.Join(", ", tools);
        var missionTaskText =
            $"Background task completed on {mission.UpdatedAtUtc:yyyy-MM-dd}{usedTools}: {title}. " +
            $"Result: {outcome}";
        if (missionTaskText.Length > MaxFactTextChars)
        {
            missionTaskText = missionTaskText[..(MaxFactTextChars - 1)] + "…";
        }

        var tags = new List<string> { "tala-mission", "background-task" };
        foreach (var tool in tools)
        {
            AddDomainTag(tool, tags);
        }

        var entities = new List<TalaTaskEntityDraft>
        {
            new(title, "topic", missionTaskText),
        };
        var relations = new List<TalaTaskRelationDraft>();
        // Only the first four tools get domain entities and relations.
        foreach (var tool in tools.Take(4))
        {
            var domain = ClassifyDomain(tool);
            // ClassifyDomain never returns blank, so in practice this skips only a domain equal to
            // the title.
            if (string.IsNullOrWhiteSpace(domain) || string.Equals(domain, title, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Entity names stay unique ignoring case, but each tool still adds a "concerns"
            // relation, so two calendar tools give two identical relations.
            if (entities.All(e => !string.Equals(e.Name, domain, StringComparison.OrdinalIgnoreCase)))
            {
                entities.Add(new TalaTaskEntityDraft(domain, "topic", $"Background task area ({tool})"));
            }

            relations.Add(new TalaTaskRelationDraft(title, "concerns", domain));
        }

        return new TalaTaskMemoryEpisode(
            SourceId: $"tala-mission:{mission.Id:N}",
            Title: title,
            FactText: missionTaskText,
            Tags: tags,
            ObservedAtUtc: mission.UpdatedAtUtc,
            Entities: entities,
            Relations: relations);
    }

    /// <summary>
    /// Prefixes are checked in order with case ignored; a name matching none gets the generic tasks
    /// label.
    /// </summary>
    private static string ClassifyDomain(string toolName)
    {
        if (toolName.StartsWith("calendar.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("shared.calendar-", StringComparison.OrdinalIgnoreCase))
        {
            return "Calendar";
        }

        if (toolName.StartsWith("workers.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("agents.", StringComparison.OrdinalIgnoreCase))
        {
            return "Agents";
        }

        if (toolName.StartsWith("skills.", StringComparison.OrdinalIgnoreCase))
        {
            return "Playbooks";
        }

        if (toolName.StartsWith("today.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("appearance.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("voice.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("inbox.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("vacation.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("spam.", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("spend-guard.", StringComparison.OrdinalIgnoreCase))
        {
            return "Lanverel Settings";
        }

        if (toolName.StartsWith("missions.", StringComparison.OrdinalIgnoreCase))
        {
            return "Background Tasks";
        }

        if (toolName.StartsWith("schedules.", StringComparison.OrdinalIgnoreCase))
        {
            return "Schedules";
        }

        if (toolName.StartsWith("message_watch.", StringComparison.OrdinalIgnoreCase))
        {
            return "Alerts & Watches";
        }

        if (toolName.StartsWith("humantasks.", StringComparison.OrdinalIgnoreCase))
        {
            return "Pending Decisions";
        }

        return "Lanverel Tasks";
    }

    /// <summary>
    /// Domains without their own entity kind, including the generic fallback, become "topic".
    /// </summary>
    private static string EntityTypeForDomain(string domain) =>
        domain switch
        {
            "Agents" => "agent",
            "Playbooks" => "playbook",
            "Lanverel Settings" => "setting",
            "Calendar" => "event",
            "Background Tasks" => "mission",
            _ => "topic",
        };

    /// <summary>
    /// Exact tool names only, after lowercasing; any other tool gets the generic "completed_with"
    /// predicate.
    /// </summary>
    private static string PredicateForTool(string toolName) =>
        toolName.ToLowerInvariant() switch
        {
            "workers.create" => "created_agent",
            "agents.edit_recipe" or "workers.set_state" => "configured_agent",
            "agents.send_instruction" => "instructed_agent",
            "calendar.create-event" or "calendar.update-event" or "calendar.delete-event" => "updated_calendar",
            "skills.run" => "ran_playbook",
            "skills.set_enabled" or "skills.create" or "skills.build_guided" or "skills.promote_draft" => "configured_playbook",
            "missions.pause" or "missions.create" or "missions.resume" or "missions.cancel" => "managed_background_task",
            "humantasks.resolve" or "humantasks.dismiss" => "resolved_decision",
            _ => "completed_with",
        };

    private static void AddDomainTag(string toolName, List<string> tags)
    {
        // The domain label becomes a tag by lowercasing and replacing spaces with hyphens: "Alerts
        // & Watches" becomes "alerts-&-watches".
        var tag = ClassifyDomain(toolName).ToLowerInvariant().Replace(' ', '-');
        // A tag is added once per episode, however many tools map to it.
        if (!tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            tags.Add(tag);
        }
    }

    /// <summary>
    /// Picks a readable name for what a tool result touched, or null when nothing usable is found.
    /// </summary>
    private static string? ExtractTargetLabel(string? json, Func<string, string>? sanitize)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // Keys are tried in array order, and the first usable string wins.
            foreach (var key in TargetJsonKeys)
            {
                if (TryGetStringPropertyCaseInsensitive(doc.RootElement, key, out var value)
                    && !string.IsNullOrWhiteSpace(value)
                    && !Guid.TryParse(value, out _))
                {
                    var cleaned = CleanText(value, 70, sanitize);
                    if (!string.IsNullOrWhiteSpace(cleaned))
                    {
                        return TrimSingleLine(cleaned, 70);
                    }
                }
            }

            if (TryGetBooleanPropertyCaseInsensitive(doc.RootElement, "darkMode", out var darkMode))
            {
                // Results with no named target but a boolean darkMode are labelled by the mode
                // they set.
                return darkMode ? "Dark mode" : "Light mode";
            }

            // A deep link to "/today" with no other label is treated as a change to the Today
            // layout.
            if (TryGetStringPropertyCaseInsensitive(doc.RootElement, "deepLink", out var deepLink)
                && string.Equals(deepLink, "/today", StringComparison.OrdinalIgnoreCase))
            {
                return "Today layout";
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Plain-text tool output simply yields no label.
            return null;
        }

        return null;
    }

    private static bool TryGetStringPropertyCaseInsensitive(
        System.Text.Json.JsonElement obj,
        string name,
        out string? value)
    {
        // Returns the first property whose name matches ignoring case and whose value is a string;
        // a matching name holding another kind is passed over.
        foreach (var property in obj.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                value = property.Value.GetString();
                return true;
            }
        }

        value = null;
        return false;
    }

    private static bool TryGetBooleanPropertyCaseInsensitive(
        System.Text.Json.JsonElement obj,
        string name,
        out bool value)
    {
        // Same lookup as the string helper, accepting only JSON true or false.
        foreach (var property in obj.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.True
                || property.Value.ValueKind == System.Text.Json.JsonValueKind.False)
            {
                value = property.Value.GetBoolean();
                return true;
            }
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Returns an empty string for null or blank input; maxChars must be at least 1 for the cut to
    /// work.
    /// </summary>
    private static string CleanText(string? raw, int maxChars, Func<string, string>? sanitize)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Sanitize sees the trimmed raw text, before line breaks are flattened and before
        // truncation.
        var clean = sanitize is null ? raw.Trim() : sanitize(raw.Trim());
        // Only carriage returns, line feeds and tabs are collapsed; runs of spaces are left as
        // they are.
        clean = string.Join(' ', clean.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length > maxChars)
        {
            clean = clean[..(maxChars - 1)] + "…";
        }

        return clean;
    }

    private static string TrimSingleLine(string text, int maxChars)
    {
        // Same flattening as CleanText without sanitizing, for text that may already be clean.
        var clean = string.Join(' ', text.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
        return clean.Length <= maxChars ? clean : clean[..(maxChars - 1)] + "…";
    }

    /// <summary>
    /// Successful read-only catalog lookups. Combined with typical lead-in tools and no
    /// confirmed write, these are treated as exploratory reads rather than recorded achievements.
    /// Deliberately excludes tools that frequently perform writes (e.g. today.v3.rules.save).
    /// </summary>
    private static readonly HashSet<string> TrivialReadOnlyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "catalog.search_tools",
        "skills.search",
        "services.search",
        "context.build-pack",
        "messages.search",
        "chats.list",
        "chats.read",
        "personal-memory.search",
        "personal-memory.list",
        "manager.overview",
        "manager.recall",
        "missions.list",
        "missions.inspect",
        "workers.list",
        "workers.list_roles",
        "workers.runs",
        "workers.investigate",
        "agents.get_recipe",
        "today.layout",
        "appearance.get",
        "voice.get",
        "inbox.get_policy",
        "inbox.list_rules",
        "vacation.get",
        "spend-guard.get",
        "backup.status",
        "sync.status",
        "model-scout.status",
        "shared.calendar-list-events",
        "calendar.list_accounts",
        "humantasks.list_pending",
        "humantasks.get",
        "accounts.list",
    };

    /// <summary>
    /// Both casings are listed, but the lookup ignores case, so the first casing of each name
    /// already matches either form.
    /// </summary>
    private static readonly string[] TargetJsonKeys =
    [
        "title", "Title", "displayName", "DisplayName", "calendarName", "CalendarName",
        "name", "Name", "slug", "Slug", "skillId", "SkillId", "cardId", "CardId",
        "objective", "Objective", "objectiveSummary", "ObjectiveSummary", "agent", "Agent",
        "accentColor", "AccentColor", "fontFamily", "FontFamily", "theme", "Theme",
    ];
}
