/*
 * Renders a snapshot record into a plain-text context block through FormatContextSnapshot,
 * alongside two static helpers that map ContinualObjectiveStatus values to wording and to an
 * active flag. Failed reads "Needs attention" yet does not count as active, and Paused, Completed,
 * Cancelled and Idle are also inactive. Formatting runs in a fixed order: header, agents,
 * background tasks, pending decisions, schedules, watches, mailboxes, then the focused agent.
 * Every section after the agents is skipped when its list is empty. Per-section Take limits bound
 * most lists, and a final cut to MaxContextSnapshotChars bounds the whole text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Manager
{
    /// <summary>
    /// One point-in-time picture of every agent the user owns: live health and what each
    /// one is doing, plus background tasks, pending decisions, recurring schedules, message
    /// watches and connected mailboxes.
    /// </summary>
    public sealed record AgentManagerBriefingSnapshot(
        IReadOnlyList<ManagerAgentSummary> Agents,
        IReadOnlyList<ManagerBackgroundTaskSummary> BackgroundTasks,
        IReadOnlyList<ManagerScheduleSummary> Schedules,
        IReadOnlyList<ManagerWatchSummary> Watches,
        IReadOnlyList<ManagerPendingDecisionSummary> PendingDecisions,
        IReadOnlyList<string> ConnectedMailboxes,
        string? SelectedAgentSlug = null,
        string? SelectedAgentName = null,
        IReadOnlyList<string>? SelectedAgentRecentRunLines = null)
    {
        /// <summary>
        /// Hard cap on the rendered context snapshot. The underlying lists stay uncapped;
        /// only the text produced by <see cref="FormatContextSnapshot"/> is bounded.
        /// </summary>
        public const int MaxContextSnapshotChars = 6000;

        /// <summary>
        /// Maps the internal execution state to plain-language wording. Unforeseen states
        /// fall through to "Running".
        /// </summary>
        public static string PlainMissionStatus(ContinualObjectiveStatus status) => status switch
        {
            ContinualObjectiveStatus.InProgress or
            ContinualObjectiveStatus.RetryScheduled or
            ContinualObjectiveStatus.VerificationPending => "Running",
            ContinualObjectiveStatus.WaitingForInput or
            ContinualObjectiveStatus.DeliveryBlocked => "Waiting for you",
            ContinualObjectiveStatus.Paused => "Paused",
            ContinualObjectiveStatus.Completed => "Done",
            ContinualObjectiveStatus.Cancelled => "Cancelled",
            ContinualObjectiveStatus.AttentionRequired or
            ContinualObjectiveStatus.Failed or
            ContinualObjectiveStatus.Uncertain => "Needs attention",
            ContinualObjectiveStatus.Idle => "Idle",
            _ => "Running"
        };

        /// <summary>Whether this status counts as "still going / still blocked on something".</summary>
        public static bool IsActiveMission(ContinualObjectiveStatus status) => status is
            ContinualObjectiveStatus.InProgress or
            ContinualObjectiveStatus.RetryScheduled or
            ContinualObjectiveStatus.VerificationPending or
            ContinualObjectiveStatus.WaitingForInput or
            ContinualObjectiveStatus.DeliveryBlocked or
            ContinualObjectiveStatus.AttentionRequired or
            ContinualObjectiveStatus.Uncertain;

        /// <summary>
        /// Plain-text rendering of the whole snapshot, bounded to <see cref="MaxContextSnapshotChars"/>.
        /// </summary>
        public string FormatContextSnapshot()
        {
            var sb = new StringBuilder();
            sb.AppendLine("The user is talking to their Agent Manager in Talavine.");
            sb.AppendLine();

            // Highest SeverityRank comes first (Problem, Attention, Info, then anything else), and
            // ties are ordered by display name using ordinal comparison that ignores case.
            var sortedAgents = Agents
                .OrderByDescending(a => SeverityRank(a.HealthSeverity))
                .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Unlike every later section, an empty agent list still prints a line, so the output
            // states outright that there are no agents.
            if (sortedAgents.Count == 0)
            {
                sb.AppendLine("Agents right now: none yet.");
            }
            else
            {
                // Agents have no Take limit, so a long agent list can consume most of the
                // character budget and push later sections past the final cut.
                sb.AppendLine($"Agents ({sortedAgents.Count}):");
                foreach (var agent in sortedAgents)
                {
                    // The fixed parts always print, even when blank; current work and suggested
                    // fix are appended only when non-blank, and the AppendLine after them closes
                    // the line.
                    sb.Append($"- {agent.DisplayName} (slug {agent.Slug}, {agent.RoleLabel}) — {agent.HealthHeadline}: {agent.HealthExplanation}");
                    if (!string.IsNullOrWhiteSpace(agent.CurrentAction))
                    {
                        sb.Append($" Current work: {agent.CurrentAction}.");
                    }
                    if (!string.IsNullOrWhiteSpace(agent.SuggestedFix))
                    {
                        sb.Append($" Suggested fix: {agent.SuggestedFix}");
                    }
                    sb.AppendLine();
                }
            }

            // OrderByDescending on a bool puts true first, so tasks needing the user lead, then
            // active ones, then the most recently updated; an inactive task needing attention
            // therefore outranks an active one that does not.
            var missions = BackgroundTasks
                .OrderByDescending(t => t.NeedsUserAttention)
                .ThenByDescending(t => t.IsActive)
                .ThenByDescending(t => t.UpdatedAtUtc)
                .ToList();
            if (missions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Background tasks ({missions.Count}):");
                // Only the first twelve are written, while the header above counts the full list.
                foreach (var mission in missions.Take(12))
                {
                    // A current step takes precedence over the outcome summary, so at most one of
                    // the two is shown.
                    sb.Append($"- [{mission.PlainStatus}] {mission.ObjectiveSummary} (id {mission.Id:D})");
                    if (!string.IsNullOrWhiteSpace(mission.CurrentStep))
                    {
                        sb.Append($" — step: {mission.CurrentStep}");
                    }
                    else if (!string.IsNullOrWhiteSpace(mission.OutcomeSummary))
                    {
                        sb.Append($" — {mission.OutcomeSummary}");
                    }
                    sb.AppendLine();
                }
            }

            if (PendingDecisions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Waiting on the user ({PendingDecisions.Count}):");
                // Decisions keep their incoming order, unsorted, and are capped at eight; the
                // header still counts all of them.
                foreach (var decision in PendingDecisions.Take(8))
                {
                    sb.AppendLine($"- {decision.Title} (from {decision.SourceAgent}, id {decision.TaskId})");
                }
            }

            if (Schedules.Count > 0)
            {
                sb.AppendLine();
                // The active count covers the whole list, not only the eight entries listed below,
                // which are ordered enabled first, then by name ignoring case.
                var activeSchedules = Schedules.Count(s => s.IsEnabled);
                sb.AppendLine($"Recurring schedules ({Schedules.Count} total, {activeSchedules} active):");
                foreach (var schedule in Schedules
                    .OrderByDescending(s => s.IsEnabled)
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(8))
                {
                    var state = schedule.IsEnabled ? "active" : "paused";
                    // The "u" format prints the universal sortable pattern ending in Z without
                    // converting the value, so the text is only correct when NextRunUtc already
                    // holds UTC; a null value omits the suffix.
                    var when = schedule.NextRunUtc is null ? "" : $", next {schedule.NextRunUtc.Value:u}";
                    sb.AppendLine($"- {schedule.Name} ({state}, cron `{schedule.CronExpression}`{when})");
                }
            }

            if (Watches.Count > 0)
            {
                sb.AppendLine();
                var activeWatches = Watches.Count(w => w.IsActive);
                sb.AppendLine($"Message watches ({activeWatches} active of {Watches.Count}):");
                // OrderByDescending is a stable sort, so within the active and finished groups the
                // incoming order is kept; at most six watches are shown.
                foreach (var watch in Watches.OrderByDescending(w => w.IsActive).Take(6))
                {
                    sb.AppendLine($"- [{(watch.IsActive ? "Waiting" : "Finished")}] {watch.Summary}");
                }
            }

            if (ConnectedMailboxes.Count > 0)
            {
                sb.AppendLine();
                // All mailboxes are joined on one line in the given order, with no cap.
                sb.AppendLine($"Connected mailboxes (pass as mailboxAccount when an agent needs to read the user's email; no password needed): {string.Join(", ", ConnectedMailboxes)}.");
            }

            // Only the name decides whether this block prints; a null slug renders as an empty
            // value, and at most five recent run lines follow when the list is non-null and
            // non-empty.
            if (!string.IsNullOrWhiteSpace(SelectedAgentName))
            {
                sb.AppendLine();
                sb.AppendLine($"Currently focused agent: {SelectedAgentName} (slug {SelectedAgentSlug}).");
                if (SelectedAgentRecentRunLines is { Count: > 0 } runs)
                {
                    foreach (var line in runs.Take(5))
                    {
                        sb.AppendLine($"- {line}");
                    }
                }
            }

            var rendered = sb.ToString().TrimEnd();
            // TrimEnd has already removed the final newline. Past the cap, the first 5,999
            // characters are kept and one ellipsis is added, giving exactly 6,000; a
            // 6,500-character render loses 501 characters, possibly mid-line.
            return rendered.Length <= MaxContextSnapshotChars
                ? rendered
                : rendered[..(MaxContextSnapshotChars - 1)] + "…";
        }

        /// <summary>
        /// String matching in the switch is exact and case-sensitive, so "problem" or any unknown
        /// text ranks 0 and sorts last.
        /// </summary>
        private static int SeverityRank(string severity) => severity switch
        {
            "Problem" => 3,
            "Attention" => 2,
            "Info" => 1,
            _ => 0
        };
    }
}
