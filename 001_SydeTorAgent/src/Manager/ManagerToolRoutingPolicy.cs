/*
 * Decides which tool groups fit a user request, using fixed tool-ID arrays for each workflow plus
 * keyword sets and phrase lists. Each Is...Intent method hands one keyword set and one phrase list
 * to Matches. Matches first looks for any keyword in the caller's already-tokenized intentTokens,
 * then for any phrase as a substring of the raw message. Several predicates can be true at once,
 * because keywords overlap across groups and IsSettingsIntent ORs six settings checks.
 * IsManagerSurface says whether the active profile or view belongs to the manager. All data is
 * static and keeps no per-call state.
 */
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Manager;

/// <summary>
/// Deterministic tool scoping for the built-in Agent Manager / Tala profile.
/// Narrows tools per workflow so broad access never means one overloaded prompt.
/// </summary>
public static class ManagerToolRoutingPolicy
{
    /// <summary>
    /// Broad baseline set covering missions, workers, agents, schedules, watches, human tasks,
    /// accounts and the Today page. It holds only some IDs of the narrower groups below:
    /// humantasks.get, humantasks.dismiss and message_watch.cancel appear only in their own
    /// workflow arrays.
    /// </summary>
    public static readonly string[] ManagerCoreToolIds =
    [
        "manager.overview",
        "manager.recall",
        "context.remember",
        "missions.create",
        "missions.list",
        "missions.inspect",
        "missions.pause",
        "missions.resume",
        "missions.cancel",
        "workers.list",
        "workers.runs",
        "workers.investigate",
        "workers.set_state",
        "workers.create",
        "workers.list_roles",
        "agents.get_recipe",
        "agents.edit_recipe",
        "agents.send_instruction",
        "schedules.list",
        "schedules.create",
        "schedules.update",
        "message_watch.list",
        "message_watch.create",
        "humantasks.list_pending",
        "humantasks.resolve",
        "accounts.list",
        "today.layout",
        "today.update_card"
    ];

    /// <summary>
    /// manager.overview is also in the worker group, so merging these groups can repeat IDs.
    /// </summary>
    public static readonly string[] MissionWorkflowToolIds =
    [
        "missions.create",
        "missions.list",
        "missions.inspect",
        "missions.pause",
        "missions.resume",
        "missions.cancel",
        "manager.overview"
    ];

    public static readonly string[] WorkerManagementToolIds =
    [
        "workers.investigate",
        "workers.runs",
        "workers.list",
        "workers.set_state",
        "agents.get_recipe",
        "agents.edit_recipe",
        "agents.send_instruction",
        "manager.overview"
    ];

    public static readonly string[] HumanTaskWorkflowToolIds =
    [
        "humantasks.list_pending",
        "humantasks.get",
        "humantasks.resolve",
        "humantasks.dismiss"
    ];

    public static readonly string[] MessageWatchWorkflowToolIds =
    [
        "message_watch.list",
        "message_watch.create",
        "message_watch.cancel"
    ];

    /// <summary>
    /// ID strings are used exactly as written, including the mixed shared./calendar. prefixes and
    /// the mixed hyphen and underscore forms.
    /// </summary>
    public static readonly string[] CalendarWorkflowToolIds =
    [
        "shared.calendar-list-events",
        "calendar.create-event",
        "calendar.update-event",
        "calendar.delete-event",
        "calendar.list_accounts",
        "calendar.set_enabled",
        "calendar.sync_now"
    ];

    public static readonly string[] TodayLayoutWorkflowToolIds =
    [
        "today.layout",
        "today.update_card"
    ];

    public static readonly string[] AppearanceSettingsToolIds =
    [
        "appearance.get",
        "appearance.update"
    ];

    public static readonly string[] VoiceSettingsToolIds =
    [
        "voice.get",
        "voice.update"
    ];

    public static readonly string[] MailPolicySettingsToolIds =
    [
        "inbox.get_policy",
        "inbox.set_policy",
        "inbox.list_rules",
        "inbox.create_rule",
        "inbox.delete_rule",
        "vacation.get",
        "vacation.set",
        "spam.block_sender",
        "spam.trust_sender"
    ];

    /// <summary>
    /// catalog.search_tools appears here and in PlaybookWorkflowToolIds, so a plain union of the
    /// two contains it twice.
    /// </summary>
    public static readonly string[] SystemSettingsToolIds =
    [
        "spend-guard.get",
        "spend-guard.set",
        "backup.status",
        "sync.status",
        "model-scout.status",
        "catalog.search_tools"
    ];

    public static readonly string[] MobilePairingToolIds =
    [
        "mobile.open_pairing"
    ];

    /// <summary>
    /// Built with collection spreads from the arrays above. Static field initializers run in
    /// textual order, so every source array must stay declared before this field, or the spread
    /// would meet null and type initialization would fail. The six parts share no ID, giving
    /// 2+2+2+9+6+1 = 22 entries.
    /// </summary>
    public static readonly string[] SettingsWorkflowToolIds =
    [
        .. TodayLayoutWorkflowToolIds,
        .. AppearanceSettingsToolIds,
        .. VoiceSettingsToolIds,
        .. MailPolicySettingsToolIds,
        .. SystemSettingsToolIds,
        .. MobilePairingToolIds
    ];

    public static readonly string[] PlaybookWorkflowToolIds =
    [
        "skills.search",
        "skills.run",
        "skills.read_resource",
        "skills.create",
        "skills.build_guided",
        "skills.set_enabled",
        "skills.list_drafts",
        "skills.promote_draft",
        "catalog.search_tools"
    ];

    public static readonly string[] MemoryRecallWorkflowToolIds =
    [
        "manager.recall",
        "context.build-pack",
        "context.remember",
        "continual.history",
        "chats.read",
        "personal-memory.search",
        "personal-memory.remember",
        "personal-memory.list"
    ];

    /// <summary>
    /// Keyword sets use OrdinalIgnoreCase, but Matches calls intentTokens.Contains. Whether a
    /// lookup ignores case therefore depends on the comparer of the caller's set, not on this one.
    /// </summary>
    private static readonly HashSet<string> BackgroundIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "mission",
        "missions",
        "background",
        "async",
        "asynchronously"
    };

    /// <summary>
    /// Phrase lists are matched as case-insensitive substrings of the raw message, not as whole
    /// words.
    /// </summary>
    private static readonly string[] BackgroundPhrases =
    [
        "in the background",
        "behind the scenes",
        "keep working on",
        "let me know when",
        "report back when",
        "run a background",
        "background task"
    ];

    private static readonly HashSet<string> HumanTaskIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "approval",
        "approvals",
        "decision",
        "decisions",
        "humantask",
        "humantasks",
        "waiting",
        "pending"
    };

    private static readonly HashSet<string> MessageWatchIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "watch",
        "watches",
        "alert",
        "alerts",
        "notify"
    };

    /// <summary>
    /// Shares mission, missions, background, watch and watches with other sets. A single token such
    /// as watch therefore makes both IsMessageWatchIntent and IsAgentManagementIntent true.
    /// </summary>
    private static readonly HashSet<string> AgentManagementIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "agent",
        "agents",
        "worker",
        "workers",
        "employee",
        "employees",
        "mission",
        "missions",
        "schedule",
        "schedules",
        "watch",
        "watches",
        "background",
        "manager"
    };

    /// <summary>
    /// reschedule is a keyword here, while plain schedule is an agent-management keyword. Calendar
    /// scheduling requests are caught through phrases such as "schedule a meeting".
    /// </summary>
    private static readonly HashSet<string> CalendarIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "calendar",
        "calendars",
        "appointment",
        "appointments",
        "availability",
        "reschedule"
    };

    private static readonly string[] CalendarPhrases =
    [
        "calendar event",
        "on my calendar",
        "add to calendar",
        "schedule a meeting",
        "schedule an event",
        "schedule a call",
        "create an event",
        "create a meeting",
        "update the event",
        "cancel the meeting",
        "book time"
    ];

    /// <summary>
    /// Only unpin is a keyword, and pin, hide and show appear only inside the phrases below.
    /// </summary>
    private static readonly HashSet<string> TodayLayoutIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "unpin"
    };

    /// <summary>
    /// The trailing spaces in "pin the ", "hide the " and "show the " need another character after
    /// the article, so a message ending in "pin the" does not match. Longer text such as "show the
    /// calendar card" does match.
    /// </summary>
    private static readonly string[] TodayLayoutPhrases =
    [
        "today page",
        "today layout",
        "today card",
        "today cards",
        "on today",
        "pin my calendar",
        "pin the ",
        "hide the ",
        "show the "
    ];

    private static readonly HashSet<string> AppearanceIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "appearance",
        "theme",
        "font"
    };

    private static readonly string[] AppearancePhrases =
    [
        "dark mode",
        "light mode",
        "zoom level",
        "accent color"
    ];

    private static readonly HashSet<string> VoiceIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "whisper"
    };

    private static readonly string[] VoicePhrases =
    [
        "voice setting",
        "voice settings",
        "transcription setting",
        "speech to text",
        "microphone setting"
    ];

    private static readonly HashSet<string> MailPolicyIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "vacation",
        "autoresponder"
    };

    private static readonly string[] MailPolicyPhrases =
    [
        "out of office",
        "inbox policy",
        "inbox rule",
        "inbox rules",
        "block sender",
        "trust sender",
        "spam setting",
        "spam settings",
        "vacation responder"
    ];

    /// <summary>
    /// Generic settings words, so any request tokenized with settings makes IsSystemSettingsIntent,
    /// and therefore IsSettingsIntent, true.
    /// </summary>
    private static readonly HashSet<string> SystemSettingsIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "setting",
        "settings",
        "preference",
        "preferences"
    };

    private static readonly string[] SystemSettingsPhrases =
    [
        "spend guard",
        "spending cap",
        "spending limit",
        "backup status",
        "change setting",
        "change my settings",
        "lanverel settings"
    ];

    private static readonly HashSet<string> PlaybookIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "playbook",
        "playbooks",
        "skill",
        "skills",
        "workflow",
        "workflows",
        "automation"
    };

    private static readonly string[] PlaybookPhrases =
    [
        "run a playbook",
        "set up a playbook",
        "create a playbook",
        "new feature"
    ];

    /// <summary>
    /// Passed by IsMobilePairingIntent so that its match rests on phrases alone.
    /// </summary>
    private static readonly HashSet<string> EmptyTokenSet = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] MobilePairingPhrases =
    [
        "pair my phone",
        "pair a phone",
        "pair phone",
        "pair iphone",
        "pair my iphone",
        "pair android",
        "pair my android",
        "pair mobile",
        "connect my phone",
        "connect a phone",
        "connect iphone",
        "connect android",
        "connect mobile",
        "phone pairing",
        "mobile pairing",
        "pairing code",
        "mobile companion",
        "mobile app",
        "lanverel mobile",
        "chat on my phone",
        "tala on my phone"
    ];

    private static readonly HashSet<string> MemoryRecallIntentTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "remember",
        "recall",
        "forgot",
        "previously"
    };

    /// <summary>
    /// Short phrases also match inside longer words: "did we" is found in "did weather" and "we
    /// ran" in "we ranked".
    /// </summary>
    private static readonly string[] MemoryRecallPhrases =
    [
        "did we",
        "we set up",
        "we changed",
        "we ran",
        "told you",
        "what did i tell",
        "how did we",
        "last time we",
        "what we did"
    ];

    /// <summary>
    /// Profile names are compared case-insensitively first. Otherwise the view kind decides, and a
    /// null view gives a null Kind, which equals neither string, so the result is false.
    /// </summary>
    public static bool IsManagerSurface(string? profileName, CurrentViewSnapshot? view)
    {
        if (string.Equals(profileName, "Tala", StringComparison.OrdinalIgnoreCase)
            || string.Equals(profileName, "Agent Manager", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(view?.Kind, "agents-manager", StringComparison.OrdinalIgnoreCase)
               || string.Equals(view?.Kind, "agents-hub", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses both keywords and phrases, while the next three predicates pass no message and an empty
    /// phrase list, so they match on keywords only.
    /// </summary>
    public static bool IsBackgroundTaskIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, BackgroundIntentTokens, BackgroundPhrases);

    public static bool IsHumanTaskIntent(IReadOnlySet<string> intentTokens)
        => Matches(intentTokens, rawMessage: null, HumanTaskIntentTokens, []);

    public static bool IsMessageWatchIntent(IReadOnlySet<string> intentTokens)
        => Matches(intentTokens, rawMessage: null, MessageWatchIntentTokens, []);

    public static bool IsAgentManagementIntent(IReadOnlySet<string> intentTokens)
        => Matches(intentTokens, rawMessage: null, AgentManagementIntentTokens, []);

    public static bool IsCalendarIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, CalendarIntentTokens, CalendarPhrases);

    public static bool IsTodayLayoutIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, TodayLayoutIntentTokens, TodayLayoutPhrases);

    public static bool IsAppearanceIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, AppearanceIntentTokens, AppearancePhrases);

    public static bool IsVoiceSettingsIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, VoiceIntentTokens, VoicePhrases);

    public static bool IsMailPolicySettingsIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, MailPolicyIntentTokens, MailPolicyPhrases);

    public static bool IsSystemSettingsIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, SystemSettingsIntentTokens, SystemSettingsPhrases);

    /// <summary>
    /// Phrase-only check: with an empty keyword set, a null or blank message always yields false.
    /// </summary>
    public static bool IsMobilePairingIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, EmptyTokenSet, MobilePairingPhrases);

    /// <summary>
    /// Short-circuits left to right, so later checks run only after earlier ones return false; the
    /// order never changes the boolean result.
    /// </summary>
    public static bool IsSettingsIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => IsTodayLayoutIntent(intentTokens, rawMessage)
           || IsAppearanceIntent(intentTokens, rawMessage)
           || IsVoiceSettingsIntent(intentTokens, rawMessage)
           || IsMailPolicySettingsIntent(intentTokens, rawMessage)
           || IsSystemSettingsIntent(intentTokens, rawMessage)
           || IsMobilePairingIntent(intentTokens, rawMessage);

    public static bool IsPlaybookIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, PlaybookIntentTokens, PlaybookPhrases);

    public static bool IsMemoryRecallIntent(IReadOnlySet<string> intentTokens, string? rawMessage)
        => Matches(intentTokens, rawMessage, MemoryRecallIntentTokens, MemoryRecallPhrases);

    /// <summary>
    /// Keywords are checked first: each entry of tokenSet is looked up in intentTokens, and the
    /// first hit returns true without reading the message. For example, tokens containing calendar
    /// make IsCalendarIntent true even for a null message.
    /// </summary>
    private static bool Matches(
        IReadOnlySet<string> intentTokens,
        string? rawMessage,
        IReadOnlySet<string> tokenSet,
        IReadOnlyList<string> phrases)
    {
        foreach (var token in tokenSet)
        {
            if (intentTokens.Contains(token))
            {
                return true;
            }
        }

        // With no keyword hit, a null, empty or whitespace message cannot contain a phrase, so the
        // phrase scan is skipped.
        if (string.IsNullOrWhiteSpace(rawMessage))
        {
            return false;
        }

        foreach (var phrase in phrases)
        {
            // A case-insensitive substring search, so "On My Calendar tomorrow" matches "on my
            // calendar".
            if (rawMessage.Contains(phrase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
