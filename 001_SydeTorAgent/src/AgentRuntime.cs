/*
 * Runs one conversational turn: gathers memory, turns a bare operator command word into an
 * approval decision, and otherwise builds a single prompt for the chat model. Memory comes from
 * the recent window plus a search on the message, merged by Id and trimmed to the newest
 * MaxMemories records. On the model path, pending approved actions run first and their notes go
 * into the prompt alongside skills, remembered facts and the action catalogue. Both paths release
 * accumulated approval notes and then enqueue the user message followed by the reply.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Actions;
using SydeTor.HarnessLearning.Actions;
using SydeTor.LlmRouting;
using SydeTor.Memory;
using SydeTor.Agent.Operators;
using SydeTor.Skills;

namespace SydeTor.Agent;

/// <summary>
/// Chat loop with caller-managed memory: load recency window + relevant facts → one model turn → persist.
/// </summary>
public sealed partial class AgentRuntime(
    IAgentChatModel chatModel,
    IMemoryStore memoryStore,
    IActionDispatcher actionDispatcher,
    IOperatorNotifier operatorNotifier,
    ISkillLoader? skillLoader,
    SkillComposer skillComposer,
    ApprovalService approvalService,
    ILogger<AgentRuntime>? logger = null) : IAgentRuntime
{
    public async Task<string> RespondAsync(
        AgentTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        string userMessage = request.Message;
        int maxMemories = request.MaxMemories;

        // Whitespace-only messages are rejected before any store call, so an empty turn never
        // reaches memory or the model.
        if (string.IsNullOrWhiteSpace(userMessage))
            throw new ArgumentException("Message is required.", nameof(request));

        var recent = (await memoryStore.GetRecentAsync(maxMemories, cancellationToken: cancellationToken).ConfigureAwait(false)).ToArray();
        var relevant = await memoryStore.SearchAsync(userMessage, maxMemories, cancellationToken: cancellationToken).ConfigureAwait(false);

        var records = new List<MemoryRecord>(recent);
        foreach (var hit in relevant)
        {
            // Recent records come first and a search hit is appended only when its Id is new; the
            // check scans the whole list, so cost grows with the product of both counts.
            if (records.All(r => r.Id != hit.Id))
                records.Add(hit);
        }

        // Example: MaxMemories 20, with 20 recent records and 5 hits of which 2 are duplicates,
        // gives 23 records; sorting by CreatedAt descending keeps the 20 newest, so an older
        // search hit can drop out.
        if (records.Count > maxMemories)
            records = records.OrderByDescending(r => r.CreatedAt).Take(maxMemories).ToList();

        string reply;
        // A trimmed message that is only one of the pattern's command words, optionally ending in
        // '?', skips skills, pending actions and the model entirely.
        if (TryParseOperatorReply(userMessage, out ApprovalVerdict verdict, out string? actionId))
        {
            reply = await approvalService
                .ApplyDecisionAsync(actionId, verdict, cancellationToken)
                .ConfigureAwait(false);
            approvalService.ReleaseAccumulatedNotes();
            memoryStore.Enqueue(userMessage);
            memoryStore.Enqueue(reply);
            return reply;
        }

        // With no loader the turn proceeds with an empty skill list and the composer is not
        // called.
        var loadedSkills = skillLoader is null
            ? []
            : await skillComposer.ComposeAsync(userMessage, cancellationToken).ConfigureAwait(false);

        var actions = actionDispatcher.Actions;
        // Pending actions run before the prompt is built so their results appear under Action
        // results; an empty return leaves that section out.
        string notes = await approvalService.ExecutePendingAndAccumulateAsync(cancellationToken).ConfigureAwait(false);

        LogApprovalDecisions(loadedSkills, userMessage, actions);

        reply = await chatModel.GetResponseAsync(
                ComposePrompt(userMessage, records, actions, notes, loadedSkills), cancellationToken)
            .ConfigureAwait(false);
        // Reached only when the model call returns; an exception from it propagates past this line
        // and both Enqueue calls, so nothing from the failed turn is stored.
        approvalService.ReleaseAccumulatedNotes();

        memoryStore.Enqueue(userMessage);
        memoryStore.Enqueue(reply);
        return reply;
    }

    /// <summary>
    /// Logs one line per enabled loaded skill with the proposable action names; no skills, or only
    /// disabled ones, log nothing, and a null logger makes every call a no-op. The message is cut
    /// to 80 characters plus an ellipsis, so an 81-character message logs its first 80 and '…'.
    /// </summary>
    private void LogApprovalDecisions(IReadOnlyList<LoadedSkill> skills, string userMessage, IReadOnlyList<AgentActionDefinition> actions)
    {
        if (skills.Count == 0)
            return;

        var proposable = actions.Where(a => a.IsProposable).Select(a => a.Name).ToArray();
        string snippet = userMessage.Length <= 80 ? userMessage : userMessage[..80] + "…";

        foreach (var skill in skills.Where(s => s.IsEnabled))
        {
            #pragma warning disable CA1848
            logger?.LogInformation(
                "Approval gate: skill {Skill} (enabled) may request operator-gated actions; proposable single-call names: {Actions}; user snippet: {Snippet}",
                skill.Name,
                string.Join(", ", proposable),
                snippet);
            #pragma warning restore CA1848
        }
    }

    /// <summary>
    /// On a match it reads the verdict token from group 1 and takes an action id from group 2 only
    /// when that group matched; on no match both outs are reset and false is returned.
    /// </summary>
    private static bool TryParseOperatorReply(string message, out ApprovalVerdict verdict, out string? actionId)
    {
        if (OperatorApprovalRegex().Match(message.Trim()) is { Success: true } m)
        {
            string token = m.Groups[1].Value;
            actionId = m.Groups[2].Success ? m.Groups[2].Value : null;
            verdict = ParseApprovalVerdictToken(token);
            return true;
        }

        verdict = default;
        actionId = null;
        return false;
    }

    /// <summary>
    /// Only the word approve, in any letter case, yields Approve; every other token yields Reject.
    /// </summary>
    private static ApprovalVerdict ParseApprovalVerdictToken(string verdict)
        => verdict.Equals("approve", StringComparison.OrdinalIgnoreCase)
            ? ApprovalVerdict.Approve
            : ApprovalVerdict.Reject;

    /// <summary>
    /// Builds the prompt in a fixed order: persona and memory rules, action rules, summarize
    /// guidance, skill guidance when any, action results when non-empty, remembered context, the
    /// action catalogue, and the user message last.
    /// </summary>
    private static string ComposePrompt(
        string userMessage,
        IReadOnlyList<MemoryRecord> records,
        IReadOnlyList<AgentActionDefinition>? actions,
        string? actionResultsBlock = null,
        IReadOnlyList<LoadedSkill>? loadedSkills = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are SydeTor's agent with its own persistent memory. Factual memories injected alongside each user turn are \"the agent's own long-term memory\" — treat them as material known without consulting the user again.");
        sb.AppendLine("Use remembered facts about the user when they help answer the current question. If memory contradicts the latest message, trust what the user just said.");
        sb.AppendLine("The lines under Remembered context (their kind tags and optional sourceUrl values) are the same long-term memory as the markdown files under Memory/Facts and Memory/Conversations on disk — not an unrelated \"chat transcript\".");
        sb.AppendLine();

        // A null or empty action list becomes an empty one, so the dev-facilities sentence is
        // dropped and the catalogue reads none registered.
        var actionsAvailable = actions is { Count: > 0 } list ? list : (IReadOnlyList<AgentActionDefinition>)[];
        bool devFacilitiesAvailable = actionsAvailable.Any(Actions.DevCommandActionIds.SetContains);

        sb.AppendLine("Operator-approved actions:");
        sb.AppendLine($"- Say when an action is available for this turn or may become available after facts are stored (e.g. workflow run IDs recorded in memory).{(devFacilitiesAvailable ? " Development/build facilities are registered — do not claim the runtime lacks facilities, platform, or shell access." : string.Empty)}");
        sb.AppendLine("- Before you request an action, the user must already have approved that action in a prior chat turn.");
        sb.AppendLine("- Available this turn means the action appears in your recent system messages and the listing below. You do not need fresh human confirmation of the server's operator gating — that already happened for listed rows.");
        sb.AppendLine("- Do not say an action is unavailable because you have not been told about prior approval, run IDs belong in memory, or you cannot prove existence from verbal approval alone. Never substitute a fresh multiple-choice prompt (Confirm/Cancel, Yes/No pick) for an action this turn that the operator already approved.");
        sb.AppendLine("- When the user confirms, runs, deletes, updates, or otherwise acts on an approved workflow run, output exactly one action line: " + ApprovalContracts.ActionLinePrefix + "{\"actionId\":\"<one of the ids below>\",\"parameters\":{\"runId\":\"<id>\"}} — use workflow.update-run to modify a run, workflow.delete / workflow.delete-run to remove one, workflow.run to start, workflow.cancel to stop, workflow.list-runs to discover ids.");
        sb.AppendLine("- Do not paste secrets in JSON; the runtime resolves parameters from context and memory server-side.");
        sb.AppendLine();

        sb.AppendLine("Guidance for summarize_matching_historic_facts (id `memory.summarize-matching-historic-facts`):");
        sb.AppendLine("- When the requested topic has no qualifying rows in Remembered context, do not propose actions; reply briefly that nothing is stored and offer to write canonical knowledge with new facts instead.");
        sb.AppendLine();

        if (loadedSkills is { Count: > 0 })
        {
            sb.AppendLine("Skill guidance:");
            foreach (var skill in loadedSkills)
                AppendSkillInstructionsSection(sb, skill);
        }

        if (actionResultsBlock is { Length: > 0 })
        {
            sb.AppendLine("Action results:");
            sb.AppendLine(actionResultsBlock);
            sb.AppendLine();
        }

        sb.AppendLine("Remembered context:");
        // Records are listed oldest first, with Id breaking ties on equal CreatedAt, so the prompt
        // reads chronologically whatever order the merge produced.
        var ordered = records.OrderBy(static r => r.CreatedAt).ThenBy(static r => r.Id).ToArray();
        if (ordered.Length == 0)
        {
            sb.AppendLine("- [empty memory]");
        }
        else
        {
            foreach (var r in ordered)
                sb.AppendLine($"- {MemoryToPromptLine.Format(r)}");
        }

        sb.AppendLine();
        sb.AppendLine("Registered agent actions:");
        if (actionsAvailable.Count == 0)
        {
            sb.AppendLine("- none registered");
        }
        else
        {
            foreach (var action in actionsAvailable)
                sb.AppendLine($"- {action.Name} ({action.Id}){(action.RequiresConfirmation ? ", operator-gated" : ", metadata only")}: {action.Description}");
        }

        sb.AppendLine();
        sb.AppendLine($"User message: {userMessage}");
        return sb.ToString();
    }

    private static void AppendSkillInstructionsSection(System.Text.StringBuilder sb, LoadedSkill skill)
    {
        sb.AppendLine(skill.Name);
        sb.AppendLine(skill.InstructionsMarkdown.Trim());
        sb.AppendLine();
    }

    /// <summary>
    /// Anchored at both ends with one optional trailing question mark, so 'Retry?' matches but
    /// 'retry now' does not; matching ignores case and culture.
    /// </summary>
    [GeneratedRegex(@"^(approve|stop|continue|proceed|wait|retry|reply|send|delete|remove|erase|clear|purge|archive|submit|publish|post|run|execute|fix|repair|apply|cancel|close|upload|download|email|mail|draft|write|edit|update|save|create|open|check|verify|test|build|deploy|install|sync|refresh|restart|quit|exit|act|do)\??$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OperatorApprovalRegex();
}
