/*
 * Appends a user-role notice to a saved conversation saying an earlier answer was corrected,
 * carrying the earlier request and the corrected text. A marker built from the turn ID and a
 * SHA-256 hex digest of the corrected answer is checked first: if any existing user text part
 * begins with it, nothing is appended, while a different corrected answer yields a new digest.
 */
using Sha256 = System.Security.Cryptography.SHA256;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public static class AgentSavedOutputRepair
{
    public static async Task AppendCorrectionAsync(
        IAgentSessionStore sessions,
        string conversationId,
        Guid turnId,
        string request,
        string checkedOutput,
        CancellationToken ct = default)
    {
        // Null, empty or whitespace output throws before the session is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(checkedOutput);
        var digest = Convert.ToHexString(Sha256.HashData(
            System.Text.Encoding.UTF8.GetBytes(checkedOutput)));
        var marker = $"(Automatic saved-answer correction {turnId:N}/{digest}:";
        if ((await sessions.LoadAsync(conversationId, ct)).Any(m =>
            m.Role == ChatRole.User && m.Parts.OfType<TextPart>().Any(p =>
                p.Text.StartsWith(marker, StringComparison.Ordinal))))
            return;
        var text = EngineAuthoredNotice.Create(
            $"saved-answer correction {turnId:N}/{digest}",
            "Output checks repaired the assistant answer for the earlier request below. Use the corrected answer when referring to that response. This does not change later requests, authorize any action, or assert that the objective is complete; acceptance is checked separately.\n" +
            "Earlier request:\n" + request +
            "\nCorrected answer:\n" + checkedOutput);
        await sessions.AppendAsync(conversationId, ChatMessage.Text(ChatRole.User, text), ct);
    }
}
