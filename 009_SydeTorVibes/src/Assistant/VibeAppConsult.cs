/*
 * Answers a question about an app's design with one routed model call. The prompt holds a brief
 * instruction, the app's outline from VibeAssistantAppBuilder.Outline as JSON, and the trimmed
 * question; the trimmed model text becomes the answer. A blank question or no available model gets
 * a fixed answer instead of a call.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>Answers a question about how an app is made (its entities, fields, workflows and agents) with the model routed for <see cref="FunctionType"/>.</summary>
public sealed class VibeAppConsult : IVibeAppConsult
{
    public const string FunctionType = "vibe-app-consult";

    private readonly ILlmRouter? _router;

    public VibeAppConsult(ILlmRouter? router = null)
    {
        _router = router;
    }

    public async Task<VibeConsultAnswer> AskAsync(VibeAppDefinition app, string question, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A blank question is answered without a model call; a null app throws before this.
        if (string.IsNullOrWhiteSpace(question)) return new VibeConsultAnswer("Ask a question about the app first.");
        if (_router is null) return new VibeConsultAnswer("No model is set up to answer questions. Connect one in Settings.");
        try
        {
            // WaitAsync lets ct end the wait even if the router call itself does not stop. Any
            // error other than a blocked route propagates to the caller.
            var answer = await _router.GenerateResponseAsync(FunctionType,
                "Answer a question about how this app is made, from its definition below. Be brief.\n" +
                JsonSerializer.Serialize(VibeAssistantAppBuilder.Outline(app), VibeAssistantCalls.Json) + "\n" +
                "Question: " + question.Trim(),
                new LlmRouterOptions { SourceType = FunctionType, RequestCancellationToken = ct }).WaitAsync(ct).ConfigureAwait(false);
            return new VibeConsultAnswer(answer.Trim());
        }
        catch (LlmRouteSelectionBlockedException)
        {
            return new VibeConsultAnswer("No model is set up to answer questions. Connect one in Settings.");
        }
    }
}
