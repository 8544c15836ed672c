/*
 * Lets a person discuss an app agent's instruction text and then commit a rewrite of it. AskAsync
 * screens the message, loads the agent from the store and sends its current instruction, the
 * trimmed message, the prior history and an ability summary to the amendment service. It then
 * returns that service's reply, questions and proposed text. ApplyAsync is the separate commit
 * step: it stores a confirmed rewrite on the agent, derives the preferred model route from it
 * again and saves the whole app. Both methods look the agent up again on every call.
 */
using SydeTor.Agent.InstructionChat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

public sealed class VibeAgentInstructionChat : IVibeAgentInstructionChat
{
    private readonly IVibeStore _store;
    /// <summary>
    /// Optional: when it is absent AskAsync fails at once, but ApplyAsync still works because it
    /// never uses this service.
    /// </summary>
    private readonly IAgentInstructionAmendmentService? _amendments;

    public VibeAgentInstructionChat(IVibeStore store, IAgentInstructionAmendmentService? amendments = null)
    {
        _store = store;
        _amendments = amendments;
    }

    public async Task<VibeAgentChatResult> AskAsync(
        string appId, string agentId, string message,
        IReadOnlyList<InstructionChatMessage>? history, CancellationToken ct = default)
    {
        // The checks run in this order, and each one returns a failed result before the store is
        // read.
        if (_amendments is null) return Failed("No model is configured for instruction chat in this host.");
        if (string.IsNullOrWhiteSpace(message)) return Failed("Say what the agent should do differently, or ask it a question.");
        if (InstructionSecretExtractor.Extract(message).Credentials.Count > 0)
            return Failed("That message contains a credential or secret. Store it with the service-catalog credential tools instead — instructions only ever reference secrets by name.");

        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false);
        // A missing app leaves agent null through the null-conditional, so a missing app and a
        // missing agent get the same message.
        var agent = app?.Agents.FirstOrDefault(a => a.Id == agentId);
        if (app is null || agent is null) return Failed("That agent no longer exists.");

        var result = await _amendments.AmendAsync(new AgentInstructionAmendmentRequest(
            AgentName: string.IsNullOrWhiteSpace(agent.Name) ? "the app agent" : agent.Name,
            RecipeText: agent.Instruction,
            SanitizedUserMessage: message.Trim(),
            Conversation: history,
            RuntimeAbilities: DescribeAbilities(app, agent),
            SourceType: "vibe-agent-instruction-chat"), ct).ConfigureAwait(false);

        // Success is reported whatever the service returned, so RecipeText passes through
        // unchanged and may be null.
        return new VibeAgentChatResult(true, result.Reply, result.Questions, result.RecipeText, ErrorMessage: null);
    }

    /// <summary>
    /// Apply a confirmed instruction rewrite to the live agent record. Also redetects the preferred
    /// model route directive.
    /// </summary>
    public async Task<bool> ApplyAsync(string appId, string agentId, string newInstruction, CancellationToken ct = default)
    {
        // ApplyAsync returns false for a blank instruction, a detected credential, a missing app
        // or agent, or an invalid route directive.
        if (string.IsNullOrWhiteSpace(newInstruction)) return false;
        if (InstructionSecretExtractor.Extract(newInstruction).Credentials.Count > 0) return false;

        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false);
        var agent = app?.Agents.FirstOrDefault(a => a.Id == agentId);
        if (app is null || agent is null) return false;

        agent.Instruction = newInstruction.Trim();
        var route = AgentInstructionModelRouteParser.Parse(agent.Instruction);
        // On an invalid route the new instruction and the error are already set on the loaded
        // agent, but this path returns before UpdateAppAsync.
        if (route.Status == AgentInstructionModelRouteStatus.Invalid)
        {
            agent.ModelRouteError = route.Error;
            return false;
        }
        // With no route directive, all four route fields are cleared so that an earlier preference
        // does not stay on the agent.
        if (route.Route is null)
        {
            agent.PreferredModelProvider = null;
            agent.PreferredModel = null;
            agent.ModelInstructionFingerprint = null;
            agent.ModelRouteError = null;
        }
        else
        {
            agent.PreferredModelProvider = route.Route.Provider;
            agent.PreferredModel = route.Route.Model;
            agent.ModelInstructionFingerprint = route.Route.InstructionFingerprint;
            agent.ModelRouteError = null;
        }

        // The agent is saved as part of its app, so the whole app record is written.
        await _store.UpdateAppAsync(app, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// What this agent is actually allowed to do: an honest inventory of the app, since an agent
    /// runs inside its own app. Deliberately states the boundary the agent can't cross too — an
    /// agent that can't look sideways at other apps, send email, or read outside its workspace
    /// shouldn't tell the person otherwise.
    /// </summary>
    internal static string DescribeAbilities(VibeAppDefinition app, VibeAgent agent)
    {
        var lines = new List<string>
        {
            $"reads and writes this app's \"{app.Schema.EntityNamePlural}\" records",
            "fetches public web data (per-app site limits apply)",
            "writes and runs its own deterministic C# tools",
            "keeps a learned playbook of operating practices"
        };
        // Only the first eight tool names are listed; an app with ten tools names eight of them.
        if (app.Tools.Count > 0)
            lines.Add("existing tools: " + string.Join(", ", app.Tools.Take(8).Select(t => t.Name)));
        // Scheduled uses the schedule wording only when there is at least one time of day, and
        // otherwise falls to the default arm. An Event agent with no EventName reads "runs on the
        // app event".
        lines.Add(agent.LoopType switch
        {
            VibeAgentLoopType.Scheduled when agent.Schedule is { TimesOfDay: { Count: > 0 } } s =>
                $"runs on a schedule ({string.Join(", ", s.TimesOfDay)}{(s.WeekdaysOnly ? ", weekdays" : "")})",
            VibeAgentLoopType.Event => $"runs on the {agent.EventName ?? "app"} event",
            VibeAgentLoopType.Interactive => "runs when asked",
            _ => "runs on demand and on first open"
        });
        lines.Add("it can NOT send email or messages, access other apps' data, or touch files outside its own workspace");
        // The items are joined with "; " and end with a period, giving one sentence for the
        // amendment request.
        return string.Join("; ", lines) + ".";
    }

    /// <summary>
    /// A failed result has an empty reply, no questions and no recipe text, and carries the error
    /// message.
    /// </summary>
    private static VibeAgentChatResult Failed(string error) =>
        new(false, string.Empty, Array.Empty<string>(), RecipeText: null, ErrorMessage: error);
}
