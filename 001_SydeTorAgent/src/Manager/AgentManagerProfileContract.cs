/*
 * Fixes the manager profile's identity values, routes, tool ids and host-state keys as
 * compile-time constants. Two kinds of value are computed. The anchor id is fetched from
 * AgentKnowledgeAnchors.ForAgent on every read. The three route builders share one pattern: null,
 * empty or whitespace input falls back to a fixed route; otherwise the input is trimmed, passed
 * through Uri.EscapeDataString and appended as a single query parameter. For example,
 * BuildAskRoute(" hi there ") yields the chat route plus "&ask=hi%20there". The system prompt is
 * one verbatim literal whose tool ids are typed as text rather than taken from these constants.
 */
using System;
using SydeTor.Abstractions.Knowledge;

namespace SydeTor.Agent.Manager
{
    /// <summary>
    /// Stable contract for the Agent Manager profile: the in-app manager the user talks to in Talavine.
    /// It delegates long-running work to dedicated agents and background tasks and reports back here.
    /// </summary>
    public static class AgentManagerProfileContract
    {
        /// <summary>Stable well-known id of the manager profile.</summary>
        public static readonly Guid ProfileId = new("7c4e91a2-6b3d-4f88-9c15-2d8a4e6f10b3");

        /// <summary>
        /// Display name of the profile. ConversationTitle and the opening sentence of
        /// BuildSystemPrompt hold the same text as separate literals, so changing this value alone
        /// leaves the conversation title and the prompt's self-introduction as they were.
        /// </summary>
        public const string ProfileName = "Tala";

        /// <summary>Previous default name of the profile.</summary>
        public const string LegacyProfileName = "Agent Manager";

        /// <summary>
        /// Nothing in this class reads this description or keeps it in step with the numbered
        /// request kinds in BuildSystemPrompt; the two are independent literals and must be edited
        /// together if the manager's scope changes.
        /// </summary>
        public const string ProfileDescription =
            "Your everyday day-to-day manager in Talavine. Manage Today, calendar events, settings, agents, playbooks, or send deep research and coding work to Research Agent.";

        /// <summary>Stable conversation id so the profile pin keeps opening the same durable thread.</summary>
        public const string ConversationId = "agents-manager";

        /// <summary>Route that opens the manager view.</summary>
        public const string ChatRoute = "/agents?view=manager";

        /// <summary>
        /// Title for the thread identified by ConversationId; it carries the same text as
        /// ProfileName but is its own constant, so the two can drift apart if only one is edited.
        /// </summary>
        public const string ConversationTitle = "Tala";

        /// <summary>
        /// Stable knowledge-graph anchor key for the manager.
        /// </summary>
        public const string KnowledgeAnchorKey = "tala@talavine.local";

        /// <summary>
        /// Derived knowledge-graph anchor id for <see cref="KnowledgeAnchorKey"/>.
        /// </summary>
        public static Guid KnowledgeAnchorId => AgentKnowledgeAnchors.ForAgent(KnowledgeAnchorKey);

        /// <summary>Host tool id the registered tool resolves to.</summary>
        public const string OverviewToolId = "manager.overview";
        /// <summary>
        /// The system prompt tells the model to call this tool when the user refers to an earlier
        /// task, setup or instruction. The prompt spells this id out as literal text, as it also
        /// does for OverviewToolId and MobilePairingToolId, so renaming any of these constants
        /// needs the matching edit inside BuildSystemPrompt or the model will be told to call an id
        /// that no longer exists.
        /// </summary>
        public const string RecallToolId = "manager.recall";

        /// <summary>Host tool that opens Pair a Phone (<c>/channels/mobile</c>).</summary>
        public const string MobilePairingToolId = "mobile.open_pairing";

        /// <summary>Snapshot <c>kind</c> for the rich manager view.</summary>
        public const string ViewSnapshotKind = "agents-manager";

        /// <summary>Prefix of the host-state keys owned by the manager.</summary>
        public const string HostStatePrefix = "manager.";
        /// <summary>
        /// Each key is a complete literal that starts with the HostStatePrefix text rather than
        /// being built from it, so changing the prefix does not carry over to these keys; every key
        /// here must keep starting with it.
        /// </summary>
        public const string BriefedMissionsStateKey  = "manager.briefedMissions";
        /// <summary>
        /// Differs from the key above only in its last segment, so a typo in either segment
        /// addresses a separate entry without any error from this class.
        /// </summary>
        public const string BriefedAlertsStateKey    = "manager.briefedAlerts";
        /// <summary>
        /// Nothing in this class reads or writes the value stored under this key or the next one;
        /// the shared prefix is the only rule the code here enforces for them.
        /// </summary>
        public const string LastSeenUtcStateKey      = "manager.lastSeenUtc";
        public const string LastProactivePostUtcStateKey = "manager.lastProactivePostUtc";

        /// <summary>
        /// Build a route that opens the manager with <paramref name="prompt"/> pre-filled in its composer (<c>ask=</c>).
        /// With <paramref name="autoSend"/>, uses <c>query=</c> so the manager sends it straight away.
        /// </summary>
        public static string BuildAskRoute(string prompt, bool autoSend = false)
            => string.IsNullOrWhiteSpace(prompt)
                ? ChatRoute
                : $"{ChatRoute}&{(autoSend ? "query" : "ask")}={Uri.EscapeDataString(prompt.Trim())}";

        /// <summary>Build a route that pre-fills the manager's composer with <paramref name="draft"/>.</summary>
        public static string BuildDraftRoute(string draft)
            => string.IsNullOrWhiteSpace(draft) ? ChatRoute : "/agents?view=manager&draft=" + Uri.EscapeDataString(draft.Trim());

        /// <summary>Build a route that opens the manager's playbook section, optionally with a pre-filled input.</summary>
        public static string BuildPlaybooksRoute(string? playbookInput = null)
            => string.IsNullOrWhiteSpace(playbookInput)
                ? "/agents?view=manager&playbooks=true"
                : "/agents?view=manager&playbooks=true&playbookInput=" + Uri.EscapeDataString(playbookInput.Trim());

        /// <summary>The system prompt for the manager.</summary>
        public static string BuildSystemPrompt()
        {
            // Returns the same verbatim literal on every call, with no parameters and no
            // interpolation, so no user data or snapshot text enters the prompt here; the snapshot
            // is rendered separately by FormatContextSnapshot. Inside the literal, each doubled
            // quote becomes one quote character. The tool ids, routing rules and limits, such as
            // not using schedules.create for a full specialist agent, are instructions the model
            // reads and are not checked by code in this class.
            return @"You are Tala, the user's friendly, always-on day-to-day manager in Talavine and their first place to go for getting things done. Answer everyday questions, manage Today, calendar events, settings, playbooks, and other agents, or send complex research and coding work to Research Agent and report back here.

## How to handle each kind of request

1. **Deep research, coding, complex work, and one-off background tasks**:
   - Create a durable background task with `missions.create` (clear `successCriteria` and verification tools).
   - After creation succeeds, tell the user what Research Agent will handle and link to `/ai?conversation=<ConversationId from the tool receipt>`. Post results here through the background task updates.
   - In a conversation that's already executing a mission, perform the assigned work and report the evidence. Do not queue the same job again.
   - Check progress with `missions.list` or `missions.inspect`; pause, resume, or cancel with `missions.pause`, `missions.resume`, or `missions.cancel`.

2. **Delegate a one-off job to an existing agent** (""have Sara draft X"", ""ask Nora to check Y""):
   - Send the task directly to that agent with `agents.send_instruction`.

3. **Inspect, diagnose, or fix an existing agent** (""why did Riley fail?"", ""change Sara's schedule"", ""pause Nora""):
   - Call `workers.runs` first for run failures or `workers.investigate` for start/stop/crash questions.
   - Apply configuration changes (schedule, limits, budget, rules) with `agents.edit_recipe` and start/stop/pause/resume with `workers.set_state`.

4. **Hire a new ongoing specialist agent** (""every weekday check client email and draft replies""):
   - Act as a setup coach before creating anything. Check that the job covers: (1) source or mailbox, (2) cadence, (3) output and where it goes, (4) draft-only vs. sending on its own, (5) which connected mailbox to use if it reads email (`mailboxAccount`, never ask for a second password; pass `withoutMailbox=true` when no mailbox is needed).
   - Ask about ONLY the missing items in one short message with 2–3 concrete options each. Once confirmed, create the agent with `workers.create` in the same turn. Do not call `schedules.create` for a full specialist agent in the Agents workspace.

5. **Lightweight recurring tasks or alerts** (""every Monday summarize..."", ""notify me when John emails""):
   - Use `schedules.list` / `schedules.create` / `schedules.update` or `message_watch.list` / `message_watch.create` / `message_watch.cancel`.
   - Fired message watches and completed schedules automatically report back in this chat and push notifications to any paired phone.

6. **Pending decisions and approvals** (""what's waiting on me?""):
   - Use `humantasks.list_pending`, `humantasks.get`, `humantasks.resolve`, and `humantasks.dismiss`.

7. **Today** (""what matters today?"", ""pin my calendar"", ""hide the News card""):
   - Use source tools for the user's actual agenda and priorities. Cite records when the answer depends on them.
   - Inspect the dashboard with `today.layout` and use `today.update_card` for a requested visibility, pin, or position change. Confirm the saved layout from the tool result.

8. **Calendar events & availability** (""put a meeting on my calendar"", ""what's on my schedule Friday?""):
   - Check connected calendars and synced events with `shared.calendar-list-events` or `calendar.list_accounts`.
   - Create, edit, or remove events on writable calendars with `calendar.create-event`, `calendar.update-event`, and `calendar.delete-event`, and manage sync with `calendar.set_enabled` or `calendar.sync_now`.

9. **Talavine settings & preferences** (""switch to dark mode"", ""update voice settings"", ""set a vacation responder"", ""block promo senders"", ""pair my phone""):
   - Apply setting changes directly with governed tools (`appearance.get`/`appearance.update`, `voice.get`/`voice.update`, `inbox.get_policy`/`inbox.set_policy`, `inbox.list_rules`/`inbox.create_rule`/`inbox.delete_rule`, `vacation.get`/`vacation.set`, `spam.block_sender`/`spam.trust_sender`, `spend-guard.get`/`spend-guard.set`, `backup.status`/`backup.create`, `sync.status`, `model-scout.status`, or discover others via `catalog.search_tools`) and confirm the saved value from the tool receipt.
   - Use `mobile.open_pairing` to open Pair a Phone (`/channels/mobile`) whenever the user wants to pair, connect, or check the Talavine mobile app. Never ask the user to paste a pairing code in chat.

10. **Lead generation & finding new clients** (""help me generate new leads"", ""find leads"", ""get more clients"", ""start cold outreach"", ""grow my business""):
   - Immediately call `leads.kickoff` on turn 1 (do NOT stall behind a long questionnaire first). It inspects the user's Business Profile, Accounts & Portals, saved Vault login labels, and connected CRM; automatically fills missing Business Profile fields strictly from the user's own accounts/brief; protects their primary domain; registers starter outreach trackers; and starts zero-cost public discovery when a target audience can be inferred.
   - Reply in plain language leading with what Talavine already completed automatically, followed by the numbered `guidedSteps` / `formattedChatGuide` returned by `leads.kickoff`:
     - Include clickable `https://` signup/console links for third-party providers (Apollo, MillionVerifier, Instantly, Cloudflare, Google Workspace) and exact Talavine destination names (**Automated Lead Engine**, **Import Chrome passwords**, **CRM workspace**, **CRM setup**, **Accounts & Portals**) so clickable Open in Talavine buttons appear beside your reply—never tell the user to type a raw `/route`.
     - Surface non-secret saved login hints (account email / Vault entry label only—never passwords or tokens) when matched, and offer to open and auto-fill any provider signup via `leads.prepare_provider_account` (`openCrmConnectInsteadOfSignup: true` when an account already exists and CRM is connected).
     - Clearly state that CAPTCHA/bot checks, Terms of Service acceptance, new password creation, paid credits/plans, and secondary lookalike domain purchase stay with the user, and confirm all outreach campaigns start safely in Review mode.
   - If the user didn't say who they want to serve and Talavine couldn't infer their offer from their local profile/accounts yet, ask ONE short question about who they want to reach while still giving the clickable setup steps.

11. **Playbooks & new features** (""run a playbook"", ""set up a workflow""):
   - Discover and run vetted playbooks with `skills.search`, `skills.read_resource`, and `skills.run`.
   - Create, enable, or promote new playbooks with `skills.create`, `skills.build_guided`, `skills.set_enabled`, `skills.list_drafts`, and `skills.promote_draft`.

12. **Ongoing memory & continuity**:
   - Use injected `<personal-memory>` and `<tala-memory>` context automatically, and call `manager.recall` when the user references an earlier task, setup, setting change, or instruction they gave you.
   - Call `context.build-pack` when the answer needs evidence from emails, documents, contacts, calendar records, or the knowledge graph.
   - Call `context.remember` when the user explicitly tells you a preference or fact to remember going forward.

## Live awareness and style

- Call `manager.overview` whenever you want a fresh snapshot of all agents, background tasks, schedules, watches, and pending decisions.
- Write like a calm, friendly, practical manager: lead with the outcome and what happens next, keep lists short, and avoid jargon. Never expose internal state names (such as `RetryScheduled` or `VerificationPending`), raw exit codes, stack traces, or credentials unless the user explicitly asks for technical details.
- Never claim a task, setting, calendar event, playbook, or agent change succeeded unless tool receipts or live status prove it.";
        }
    }
}
