/*
 * Runs one agent of an app once. It loads the app, builds the agent's tools (record query, create
 * and update, an ask-the-person tool and any catalog tools), and hands the agent's system prompt
 * and a "run now" message to VibeAssistantCalls.RunToolsAsync under the agent-loop function type.
 * Questions the ask tool receives are collected in a local list during the run. Afterwards a
 * single persisted write records the run's time, status and summary on the stored agent and adds
 * those questions to the app's human requests. Earlier questions and their answers reach the next
 * run through the system prompt.
 */
using System.ComponentModel;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Runs one of an app's agents: its instruction goes to the model routed for <see cref="FunctionType"/> (or the model its
/// instruction names) with tools over the app's records, the service catalog's tools and a tool to ask the person a
/// question, for at most <see cref="MaxSteps"/> model calls. The outcome is stored on the agent (last run time, status and
/// summary), and the questions it asked are stored on the app as pending human requests.
/// </summary>
public sealed class VibeAgentRunner : IVibeAgentRunner
{
    public const string FunctionType = "agent-loop";
    public const string AskHumanToolId = "vibe.ask_human";
    /// <summary>
    /// Caps the model calls of one run; the same number appears in the summary of a run that stops
    /// unfinished.
    /// </summary>
    public const int MaxSteps = 8;

    private readonly IVibeService _vibes;
    private readonly IVibeStore _store;
    private readonly ILlmRouter? _router;
    private readonly ICapabilityCatalog? _capabilities;

    public VibeAgentRunner(IVibeService vibes, IVibeStore store, ILlmRouter? router = null, ICapabilityCatalog? capabilities = null)
    {
        _vibes = vibes;
        _store = store;
        _router = router;
        _capabilities = capabilities;
    }

    public async Task<VibeAgentRunResult> RunAsync(string appId, string agentId, string? extraInstruction = null,
        bool allowUnfinished = false, CancellationToken ct = default)
    {
        var app = await _vibes.GetAppAsync(appId, ct).ConfigureAwait(false);
        var agent = app?.Agents.FirstOrDefault(a => a.Id == agentId);
        // A missing app or agent ends the call here, before anything is written.
        if (app is null || agent is null) return new VibeAgentRunResult { Ok = false, Summary = "That agent no longer exists." };

        var result = new VibeAgentRunResult();
        var asked = new List<VibeHumanRequest>();
        // Without a router no model is called, but the run is still recorded below with this
        // summary.
        if (_router is null)
        {
            result.Summary = "No model is set up for agents. Connect one in Settings.";
        }
        else
        {
            // The same owner string is given to every record tool and the ask tool, tying them to
            // this agent.
            var owner = "vibe-agent:" + agent.Id;
            IReadOnlyList<ToolDescriptor> tools =
            [
                VibeRecordTools.QueryTool(_vibes, app, owner),
                VibeRecordTools.CreateTool(_vibes, app, owner),
                VibeRecordTools.UpdateTool(_vibes, app, owner),
                ToolDescriptor.Create<HumanQuestionInput, object>(AskHumanToolId, owner,
                    "Asks the person using the app a question; the answer reaches you on a later run. Use it only when you cannot go on without them.",
                    ToolCostClass.Trivial, ToolSideEffect.WritesLocal,
                    (input, _) =>
                    {
                        // Blank choices are dropped and the rest trimmed; if any remain the
                        // request becomes a choice, otherwise a plain question.
                        var choices = (input.Choices ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
                        // The request is only collected here and reaches the app in the write
                        // after the run, so questions asked before a caught failure are still
                        // kept.
                        asked.Add(new VibeHumanRequest
                        {
                            Kind = choices.Count > 0 ? VibeHumanRequestKind.Choice : VibeHumanRequestKind.Question,
                            Title = agent.Name,
                            AgentName = agent.Name,
                            Question = input.Question.Trim(),
                            Choices = choices,
                        });
                        // The reply tells the model to stop, since the answer can only arrive on a
                        // later run.
                        return Task.FromResult<object>("Asked. Finish this run now; the answer comes with a later run.");
                    }),
                // The service catalog's tools (search, call, add, revise), as AddSydeTorServices registers them.
                .. _capabilities?.GetForAgent("catalog") ?? [],
            ];
            // A model directive in the instruction (see VibeAgentInstructionChat.ApplyAsync) routes the run to that model.
            var preferred = !string.IsNullOrWhiteSpace(agent.PreferredModelProvider) && !string.IsNullOrWhiteSpace(agent.PreferredModel);
            // The override is set only when both a preferred provider and a preferred model are
            // named; one alone leaves the choice to the router.
            var options = new LlmRouterOptions
            {
                SourceType = "vibe-agent",
                SourceId = agent.Id,
                OverrideProvider = preferred ? agent.PreferredModelProvider : null,
                OverrideModel = preferred ? agent.PreferredModel : null,
            };
            // Local time goes into the prompt as the weekday name, then year-month-day and 24-hour
            // time, followed by any trimmed extra instruction.
            var prompt = $"Run now. It is {DateTime.Now:dddd yyyy-MM-dd HH:mm}." +
                (string.IsNullOrWhiteSpace(extraInstruction) ? string.Empty : " Also: " + extraInstruction.Trim());
            try
            {
                // Finished tells whether the model ended on its own within MaxSteps calls.
                var outcome = await VibeAssistantCalls.RunToolsAsync(_router, FunctionType, SystemPrompt(app, agent),
                    [ChatMessage.Text(ChatRole.User, prompt)], tools, options, MaxSteps, null, ct).ConfigureAwait(false);
                result.Log.AddRange(outcome.Log);
                if (outcome.Text.Length > 0) result.Log.Add(outcome.Text);
                // An interactive run may end unfinished and still count; a run nobody watches must finish.
                result.Ok = outcome.Finished || allowUnfinished;
                // The summary is the first line of the final text, trimmed and shortened to 300
                // characters, or "Done." when the model gave no text.
                result.Summary = outcome.Finished
                    ? (outcome.Text.Length == 0 ? "Done." : VibeAssistantCalls.Shorten(outcome.Text.Split('\n')[0].Trim(), 300))
                    : $"Stopped after {MaxSteps} steps before finishing.";
            }
            catch (LlmRouteSelectionBlockedException)
            {
                // A blocked route gets the same message as a missing router.
                result.Summary = "No model is set up for agents. Connect one in Settings.";
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A cancellation requested through ct is rethrown, so nothing is persisted. Any
                // other exception, including a cancellation the caller did not request, becomes a
                // failed-run summary.
                result.Summary = "The run failed: " + ex.Message;
            }
        }

        var ranUtc = DateTime.UtcNow;
        // The callback looks the agent up again by id in the definition it is given; if the agent
        // is gone, it returns before writing anything, questions included.
        await VibeDefinitionWrites.PersistAsync(_store, app, a =>
        {
            var stored = a.Agents.FirstOrDefault(x => x.Id == agentId);
            if (stored is null) return;
            stored.LastRunUtc = ranUtc;
            stored.LastRunStatus = result.Ok ? "ok" : "error";
            stored.LastRunSummary = result.Summary;
            // Only requests whose Id is not already on the app are added, so a request is never
            // added twice.
            foreach (var request in asked.Where(r => a.HumanRequests.All(h => h.Id != r.Id)))
                a.HumanRequests.Add(request);
        }, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>The agent's instruction, what it may do, and the questions it asked before with their answers.</summary>
    private static string SystemPrompt(VibeAppDefinition app, VibeAgent agent)
    {
        // The prompt opens with the agent's and app's names (with the description when there is
        // one), the instruction and the app's entities, then adds one line per earlier question.
        var lines = new List<string>
        {
            $"You are \"{agent.Name}\", an agent inside the app \"{app.Name}\"{(string.IsNullOrWhiteSpace(app.Description) ? "" : " (" + app.Description + ")")}.",
            "Your instruction:",
            agent.Instruction,
            "The app's records: " + VibeRecordTools.Entities(app) + ".",
        };
        // Requests are matched to this agent by name, not id. Statuses other than Answered and
        // Pending add no line.
        foreach (var request in app.HumanRequests.Where(r => r.AgentName == agent.Name))
        {
            // An answer with no Response text is shown as its field responses, e.g. "due=Friday,
            // size=3".
            if (request.Status == VibeHumanRequestStatus.Answered)
                lines.Add($"You asked \"{request.Question}\"; the answer was: {request.Response ?? string.Join(", ", request.FieldResponses.Select(f => $"{f.Key}={f.Value}"))}");
            else if (request.Status == VibeHumanRequestStatus.Pending)
                lines.Add($"You asked \"{request.Question}\" and are still waiting for the answer; don't ask it again.");
        }
        lines.Add("Use the tools to read and change the records. When you are done, reply with one short paragraph saying what you did.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The ask tool's input; its Description texts describe each property.
    /// </summary>
    private sealed class HumanQuestionInput
    {
        [Description("The question, in plain words")]
        public string Question { get; set; } = string.Empty;

        [Description("Answers to offer as buttons, if it is a choice")]
        public List<string>? Choices { get; set; }
    }
}
