using SydeTor.Abstractions.LlmRouting;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// Amends a deployed agent's runbook from a chat directive. Model the control conversation is
/// routed through ("agent-instruction-chat").
/// </summary>
/// <remarks>
/// A fleet property, not a fleet role: the chat sits beside the supervisor, steer, and cycle
/// controllers, which each own their own model.
/// </remarks>
public sealed class AgentInstructionAmendmentService : IAgentInstructionAmendmentService
{
    /// <summary>Conversation detail that fits the window and stays relevant.</summary>
    public const int MaxConversationMessages = 16;

    /// <summary>Per-message cap, chars.</summary>
    public const int MaxConversationMessageChars = 1500;

    /// <summary>How long one control-chat reply may wait for the model before returning a clear error.</summary>
    public static readonly TimeSpan DefaultResponseTimeout = TimeSpan.FromSeconds(120);

    private readonly ILlmRouter _router;
    private readonly TimeSpan _responseTimeout;

    public AgentInstructionAmendmentService(ILlmRouter router, TimeSpan? responseTimeout = null)
    {
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _responseTimeout = responseTimeout ?? DefaultResponseTimeout;
        // An explicit zero or negative timeout is rejected. Null falls back to the 120-second
        // default.
        if (_responseTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(responseTimeout), "The response timeout must be positive.");
        }
    }

    /// <summary>
    /// Amends the runbook from a chat directive. The retry path keeps the turn deadline:
    /// an extra model call must not become an open-ended wait.
    /// </summary>
    public async Task<InstructionAmendment> AmendAsync(AgentInstructionAmendmentRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A whitespace-only directive is rejected before any model call is made.
        if (string.IsNullOrWhiteSpace(request.SanitizedUserMessage))
        {
            throw new ArgumentException("Say what the agent should do, or ask it a question.");
        }

        // One deadline covers the whole turn, including any corrective retry, so a second model
        // call cannot extend the wait beyond the configured timeout.
        using var deadline = new CancellationTokenSource(_responseTimeout);
        // Linked so the calls stop when either the caller cancels or the deadline fires.
        using var turnCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            // Built once, and the retry reuses it with CorrectiveRetryNote appended.
            var prompt = BuildPrompt(request);
            var draft = await GenerateAsync("agent-instruction-chat",
                prompt, new LlmRouterOptions { SourceType = request.SourceType, AllowTextJsonContractRepair = true },
                turnCancellation.Token);
            // An empty reply fails the turn outright, and the retry is not attempted for this
            // case.
            if (draft == null || string.IsNullOrWhiteSpace(draft.Reply))
            {
                throw new InvalidOperationException("The agent didn't produce a usable reply; try rephrasing.");
            }

            // Retries only when the reply claims a manual change but no updatedRecipe came back. A
            // reply that is only a question or confirmation costs a single call.
            if (string.IsNullOrWhiteSpace(draft.UpdatedRecipe) && ReplyClaimsManualUpdate(draft.Reply))
            {
                var retry = await GenerateAsync(
                    "agent-instruction-chat", prompt + CorrectiveRetryNote,
                    new LlmRouterOptions { SourceType = request.SourceType + "-retry", AllowTextJsonContractRepair = true },
                    turnCancellation.Token);
                // A retry with no usable reply is ignored, and the first draft, already checked
                // non-empty, is kept. The kept draft may still lack a recipe, in which case the
                // recipe stays null.
                if (retry is not null && !string.IsNullOrWhiteSpace(retry.Reply))
                {
                    draft = retry;
                }
            }

            // A blank recipe means "no standing change" and becomes null. Otherwise the text is
            // trimmed and ends with exactly one Environment.NewLine.
            var recipe = string.IsNullOrWhiteSpace(draft.UpdatedRecipe)
                ? null
                : draft.UpdatedRecipe.Trim() + Environment.NewLine;
            // Null questions become an empty list, and blank entries are dropped.
            return new InstructionAmendment(
                draft.Reply.Trim(),
                recipe,
                (draft.Questions ?? []).Where(q => !string.IsNullOrWhiteSpace(q)).Select(q => q.Trim()).ToList(),
                string.IsNullOrWhiteSpace(draft.RunNowTask) ? null : draft.RunNowTask.Trim());
        }
        catch (OperationCanceledException ex) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller did not cancel. A caller
            // cancellation still surfaces as OperationCanceledException.
            throw new TimeoutException($"The agent management reply did not finish within {_responseTimeout.TotalSeconds:0} seconds. Try again or choose a faster model for agent-instruction-chat.", ex);
        }
    }

    private async Task<InstructionAmendmentDraft?> GenerateAsync(string functionType, string prompt,
        LlmRouterOptions options, CancellationToken ct)
    {
        // The router receives the token through its options. WaitAsync also stops this await when
        // the token fires, even if the router call itself keeps running.
        options.RequestCancellationToken = ct;
        return await _router
            .GenerateResponseAsync<InstructionAmendmentDraft>(functionType, prompt, options)
            .WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Renders the bounded tail of the conversation for the prompt.</summary>
    public static string RenderConversation(IReadOnlyList<InstructionChatMessage>? conversation)
    {
        if (conversation is null || conversation.Count == 0)
        {
            // An empty string leaves only a blank line in the prompt where the conversation block
            // would go.
            return string.Empty;
        }

        // Keeps only the newest 16 messages. With 20 messages, the first 4 are dropped.
        var lines = conversation.TakeLast(MaxConversationMessages).Select(message =>
        {
            // A 1600-char message becomes its first 1500 chars plus " …", for 1502 chars in all.
            var text = message.Text.Length <= MaxConversationMessageChars
                ? message.Text
                : message.Text[..MaxConversationMessageChars] + " …";
            return (message.FromBoss ? "Boss" : "Agent") + ": " + text;
        });

        // The leading and trailing newlines set the block apart from the manual and from the
        // latest message in the prompt.
        return "\nConversation so far:\n---\n" + string.Join("\n", lines) + "\n---\n";
    }

    /// <summary>
    /// Corrective nudge appended when a reply claims the manual changed but no
    /// updatedRecipe came back: ask again plainly rather than trusting the claim.
    /// </summary>
    internal const string CorrectiveRetryNote =
        "\nCORRECTION: Your reply claimed the operating manual changed, but updatedRecipe was null.\n" +
        "Return the FULL revised manual in updatedRecipe now, preserving unrelated content. If no\n" +
        "standing behavior should change, correct the reply so it does not claim an update.";

    /// <summary>
    /// True when the reply claims the operating manual changed - the precondition
    /// for the corrective retry.
    /// </summary>
    public static bool ReplyClaimsManualUpdate(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply))
        {
            return false;
        }

        var text = reply.ToLowerInvariant();
        var mentionsManual = text.Contains("manual") || text.Contains("instruction");
        var claimsChange = text.Contains("updated") || text.Contains("update now") || text.Contains("added")
                           || text.Contains("incorporated") || text.Contains("folded");
        return mentionsManual && claimsChange;
    }

    private static string BuildPrompt(AgentInstructionAmendmentRequest request) =>
        $$"""
        You ARE {{request.AgentName}}, the supervised agent defined by the operating manual below,
        chatting with your boss on your control page. The boss gives you instructions, shows you
        how to do things, or asks questions. Your job is to confirm what you understood, explain
        concretely HOW you will carry it out, and fold real standing-behavior changes into your
        operating manual.

        Runtime abilities:
        {{request.RuntimeAbilities.Trim()}}

        Current operating manual:
        ---
        {{request.RecipeText.Trim()}}
        ---
        {{RenderConversation(request.Conversation)}}
        The boss just said:
        ---
        {{request.SanitizedUserMessage.Trim()}}
        ---
        Honor everything already established in the conversation above. Never re-ask a question
        that was already answered.

        IMPORTANT: you have NO tools in this control conversation. Never claim work is executing
        here. Real work happens in a separate tool-equipped cycle. When the boss asks you to DO
        something now, set runNowTask to a self-contained task brief; the host will enqueue that
        real cycle immediately.

        Respond with ONLY a JSON object with exactly these keys: "reply" (string),
        "updatedRecipe" (string or null), "questions" (array of strings),
        "runNowTask" (string or null).
        - reply: first person, concise plain paragraphs. State what you understood and the exact
          tools, CRM capabilities, stored credentials, and steps you will use.
        - updatedRecipe: for a standing-behavior change, the FULL revised operating manual.
          Preserve every unrelated specific. Return null for questions, praise, or clarification.
        - Keep every stored-credential placeholder exactly as written.
        - questions: only facts still required; empty when none.
        - runNowTask: a concise, self-contained task brief for immediate one-off action; otherwise null.
        - Never say the manual was updated while returning updatedRecipe null.
        """;

    /// <summary>
    /// The JSON names must match the four keys the prompt asks the model for. Renaming one side
    /// alone leaves that field at its default.
    /// </summary>
    public sealed class InstructionAmendmentDraft
    {
        [JsonPropertyName("reply")] public string Reply { get; set; } = string.Empty;
        [JsonPropertyName("updatedRecipe")] public string? UpdatedRecipe { get; set; }
        [JsonPropertyName("questions")] public List<string>? Questions { get; set; }
        [JsonPropertyName("runNowTask")] public string? RunNowTask { get; set; }
    }
}

/// <summary>
/// Everything one amendment turn needs, typed: the commission identity and folded
/// instruction text, the SANITIZED boss message (never raw), the conversation so far,
/// and the agent's runtime abilities.
/// </summary>
/// <param name="AgentName">The commission identity: "You ARE {AgentName}".</param>
/// <param name="RecipeText">The folded, versioned instruction text to revise.</param>
/// <param name="SanitizedUserMessage">The boss's latest directive, already run through <c>AgentMessageSanitizer</c>.</param>
/// <param name="Conversation">
/// The conversation so far: the bounded tail of persisted exchanges, so a long thread
/// cannot blow the context window; null to start the thread.
/// </param>
/// <param name="RuntimeAbilities">
/// The agent's declared runtime abilities: tools, CRM capabilities, and stored-credential
/// references executed by the host.
/// </param>
/// <param name="SourceType">Source label on the routed call.</param>
public sealed record AgentInstructionAmendmentRequest(
    string AgentName,
    string RecipeText,
    string SanitizedUserMessage,
    IReadOnlyList<InstructionChatMessage>? Conversation,
    string RuntimeAbilities,
    string SourceType = "agent-instruction-chat");
