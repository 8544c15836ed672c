/*
 * Appends an engine-authored user message carrying the corrected answer for an earlier turn. The
 * message is keyed by the turn id and a SHA-256 digest of the exact corrected output, so it is
 * skipped when a user text part in the stored conversation already starts with that key. The
 * history is loaded and scanned first, and the notice is appended afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public static class AgentSavedOutputRepair
{
    public static async Task AppendCorrectionAsync(
        IAgentSessionStore sessions, string conversationId, Guid turnId,
        string request, string checkedOutput, CancellationToken ct = default)
    {
        // Preserve leading/trailing whitespace: the exact current output is
        // the verified object, not a display string that can be re-trimmed by
        // every append/projection/read path.
        ArgumentException.ThrowIfNullOrWhiteSpace(checkedOutput);
        // Uppercase hex of the UTF-8 bytes; any difference, whitespace included, gives a new
        // digest, so a changed correction for the same turn is appended again.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(checkedOutput)));
        var marker = $"(Automatic saved-answer correction {turnId:N}/{digest}:";
        // Only user-role text parts are checked for the prefix, using ordinal comparison.
        if ((await sessions.LoadAsync(conversationId, ct)).Any(m => m.Role == ChatRole.User &&
            m.Parts.OfType<TextPart>().Any(p => p.Text.StartsWith(marker, StringComparison.Ordinal))))
            return;
        var notice = EngineAuthoredNotice.Create(
           $"saved-answer correction {turnId:N}/{digest}",
            "Output checks repaired the assistant answer for the earlier request below. Use the corrected answer when referring to that response. This does not change later requests, authorize any action, or assert that the objective is complete; acceptance is checked separately.\n" +
            "Earlier request:\n" + request + "\nCorrected answer:\n" + checkedOutput);
        // Stored as a user-role message, which matches the role the duplicate check looks for.
        await sessions.AppendAsync(conversationId, ChatMessage.Text(ChatRole.User, notice), ct);
    }
}
