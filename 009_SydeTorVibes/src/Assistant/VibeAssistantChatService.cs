/*
 * Keeps one running conversation about the person's apps. Each AskAsync records the question for
 * display and sends it to a tool-running model call. The call also gets the most recent stored
 * turns, and the model may read data through three read-only tools backed by IVibeService. Each
 * tool call reports a short progress line through the caller's callback. Two lists hold the
 * conversation: _messages is what the page renders and is locked because the page reads it while
 * an answer is pending, and _history holds text-only turns replayed to the model. Images travel
 * only with the question they came with. Reset empties both lists.
 */
using System.ComponentModel;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Chat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Internal;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// The "Ask" page's assistant: answers questions about the person's apps and their data with read-only tools
/// (<see cref="VibeAssistantToolIds"/>: list the apps, read an app's fields, read its records), through the model the page
/// picked for <see cref="FunctionType"/>. One conversation per instance; the model sees the earlier questions and answers.
/// </summary>
public sealed class VibeAssistantChatService : IVibeAssistantChatService
{
    public const string FunctionType = "vibes-assistant-chat";
    /// <summary>
    /// Step limit handed to VibeAssistantCalls.RunToolsAsync for each question.
    /// </summary>
    private const int MaxSteps = 6;

    /// <summary>Earlier turns the model is shown again.</summary>
    private const int MaxHistoryMessages = 20;

    private const string SystemPrompt =
        "You are the assistant of Vibes, a desktop app in which people build small record-keeping apps by describing them. " +
        "Answer questions about the person's apps and the data in them, and help when something does not work. " +
        "Use the tools to look things up instead of guessing, and say so when the data does not hold the answer. Be brief.";

    private readonly IVibeService _vibes;
    private readonly ILlmRouter? _router;
    /// <summary>
    /// Display list, read and written only under a lock on itself; true marks the person's turns.
    /// </summary>
    private readonly List<VibeAssistantMessage> _messages = [];
    /// <summary>
    /// Replayed to the model; a user turn and its answer are appended together, only once an answer
    /// exists.
    /// </summary>
    private readonly List<ChatMessage> _history = [];

    public VibeAssistantChatService(IVibeService vibes, ILlmRouter? router = null)
    {
        _vibes = vibes;
        _router = router;
    }

    /// <summary>A copy, so the page can render it while an answer is being added.</summary>
    public IReadOnlyList<VibeAssistantMessage> Messages
    {
        get { lock (_messages) return [.. _messages]; }
    }

    public async Task<string> AskAsync(string message, IReadOnlyList<ChatImageAttachment>? images, string? provider, string? model,
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Throws before anything is recorded, so a missing router leaves both lists unchanged.
        if (_router is null) throw new InvalidOperationException("No model is set up for the assistant.");
        // Shown at once, before the model runs; if the call below throws, the question stays on
        // screen but never enters _history.
        lock (_messages) _messages.Add(new VibeAssistantMessage(true, message.Trim()));

        var question = new ChatMessage(ChatRole.User,
            [new TextPart(message.Trim()), .. (images ?? []).Select(i => (ChatContentPart)new ImagePart(i.Base64Data, i.MediaType))]);
        // After 15 asks _history holds 30 messages, so the model sees messages 11 to 30 followed
        // by the new question with its images.
        var transcript = new List<ChatMessage>(_history.TakeLast(MaxHistoryMessages)) { question };
        // The override needs both names; a provider without a model falls back to routing by
        // SourceType. RequiresVision is set only when at least one image is attached.
        var chosen = !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(model);
        var options = new LlmRouterOptions
        {
            SourceType = FunctionType,
            OverrideProvider = chosen ? provider : null,
            OverrideModel = chosen ? model : null,
            RequiresVision = images is { Count: > 0 },
        };
        var outcome = await VibeAssistantCalls.RunToolsAsync(_router, FunctionType, SystemPrompt, transcript, Tools(), options, MaxSteps,
            tool => onProgress?.Invoke(Progress(tool.ToolId)), ct).ConfigureAwait(false);
        // An empty reply still yields a visible answer, which is also stored in history.
        var answer = outcome.Text.Length > 0 ? outcome.Text : "I couldn't find an answer to that.";

        // Stored as trimmed text only; attached images are not replayed on later turns.
        _history.Add(ChatMessage.Text(ChatRole.User, message.Trim()));
        _history.Add(ChatMessage.Text(ChatRole.Assistant, answer));
        lock (_messages) _messages.Add(new VibeAssistantMessage(false, answer));
        return answer;
    }

    public void Reset()
    {
        lock (_messages) _messages.Clear();
        _history.Clear();
    }

    /// <summary>
    /// Rebuilt on every ask; the lambdas capture _vibes and look up apps fresh on each call.
    /// </summary>
    private IReadOnlyList<ToolDescriptor> Tools() =>
    [
        ToolDescriptor.Create<NoInput, object>(VibeAssistantToolIds.ListApps, FunctionType,
            "Lists every app with its entities and how many records each holds.",
            ToolCostClass.LocalRead, ToolSideEffect.ReadOnly,
            async (_, ct) =>
            {
                // One CountRecordsAsync call per entity of every app, so the cost grows with the
                // total number of entities.
                var apps = await _vibes.ListAppsAsync(ct).ConfigureAwait(false);
                var list = new List<object>();
                foreach (var app in apps)
                {
                    var entities = new List<object>();
                    foreach (var entity in app.Entities)
                        entities.Add(new { name = entity.EntityNamePlural, records = await _vibes.CountRecordsAsync(app, null, ct, entity.EntityId).ConfigureAwait(false) });
                    list.Add(new { name = app.Name, slug = app.Slug, description = app.Description, entities, agents = app.Agents.Select(a => a.Name) });
                }
                return list;
            }),
        ToolDescriptor.Create<AppInput, object>(VibeAssistantToolIds.GetAppSchema, FunctionType,
            "Gives one app's entities, fields, workflow states and agents.",
            ToolCostClass.LocalRead, ToolSideEffect.ReadOnly,
            async (input, ct) => await FindAppAsync(input.App, ct).ConfigureAwait(false) is { } app
                ? VibeAssistantAppBuilder.Outline(app)
                : $"There is no app called “{input.App}”."),
        ToolDescriptor.Create<AppRecordsInput, object>(VibeAssistantToolIds.QueryAppRecords, FunctionType,
            "Gives records of one app's entity, optionally only those matching a search text.",
            ToolCostClass.LocalRead, ToolSideEffect.ReadOnly,
            async (input, ct) => await FindAppAsync(input.App, ct).ConfigureAwait(false) is { } app
                ? await VibeRecordTools.QueryAsync(_vibes, app, input.Entity, input.Search, input.Limit, ct).ConfigureAwait(false)
                : $"There is no app called “{input.App}”."),
    ];

    /// <summary>
    /// Anything other than the two named ids, QueryAppRecords included, reads as "Reading
    /// records…".
    /// </summary>
    private static string Progress(string toolId) => toolId switch
    {
        VibeAssistantToolIds.ListApps => "Looking at your apps…",
        VibeAssistantToolIds.GetAppSchema => "Reading the app's design…",
        _ => "Reading records…",
    };

    /// <summary>An app by name, slug or id, ignoring case.</summary>
    private async Task<Models.VibeAppDefinition?> FindAppAsync(string name, CancellationToken ct)
    {
        // Lists every app on each lookup; the first app in list order whose name, slug or id
        // matches wins.
        var apps = await _vibes.ListAppsAsync(ct).ConfigureAwait(false);
        return apps.FirstOrDefault(a => string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.Slug, name?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.Id, name?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Input type for the tool that takes no arguments.
    /// </summary>
    private sealed class NoInput;

    private sealed class AppInput
    {
        [Description("The app's name or slug")]
        public string App { get; set; } = string.Empty;
    }

    private sealed class AppRecordsInput
    {
        [Description("The app's name or slug")]
        public string App { get; set; } = string.Empty;

        [Description("Entity to read; leave out for the app's first one")]
        public string? Entity { get; set; }

        [Description("Only records whose text contains this")]
        public string? Search { get; set; }

        /// <summary>
        /// Not clamped here; VibeRecordTools.QueryAsync defaults a missing value to 20 and clamps
        /// it to 1–50.
        /// </summary>
        [Description("How many records to return, at most 50")]
        public int? Limit { get; set; }
    }
}
