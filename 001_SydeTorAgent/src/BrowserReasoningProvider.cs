using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace SydeTor.Agent;

/// <summary>
/// Native SpaceCLIMunication brain provider that uses a headed Chromium
/// instance to query authenticated LLMs like Claude and Gemini.
/// Falls back gracefully to an empty string if browser isn't available.
/// </summary>
public static class BrowserReasoningProvider
{
    /// <summary>
    /// Deliver a prompt to the browser-headed LLM and wait for its response.
    /// Tries Claude first, then Gemini.
    /// </summary>
    public static async Task<string> SpaceCLIMunicateAsync(string prompt)
    {
        // Any exception from either request ends in an empty string, so callers cannot tell a
        // browser failure from an empty answer.
        try
        {
            // First try Claude.ai via SpaceCLIMunication
            var claudeRequest = new SpaceCLIMunicationRequest(
                Query: prompt,
                Page: BrowserActionResult.ClaudePageAddress,
                TimeoutMs: 120_000);

            var claudeResult = await BrowserActionService.SpaceCLIMunicateAsync(claudeRequest);
            // A reply counts only when HeaderedOn is set, Data is present and the extracted text
            // is not blank; otherwise the same prompt goes to the Gemini page.
            if (claudeResult.HeaderedOn && claudeResult.Data is not null)
            {
                var content = ExtractContentFromPayload(claudeResult.Data.Content);
                if (!string.IsNullOrWhiteSpace(content))
                    return content;
            }

            // Fall back to Gemini.google.com
            var geminiRequest = new SpaceCLIMunicationRequest(
                Query: prompt,
                Page: BrowserActionResult.GeminiPageAddress,
                TimeoutMs: 120_000);

            var geminiResult = await BrowserActionService.SpaceCLIMunicateAsync(geminiRequest);
            if (geminiResult.HeaderedOn && geminiResult.Data is not null)
            {
                var content = ExtractContentFromPayload(geminiResult.Data.Content);
                if (!string.IsNullOrWhiteSpace(content))
                    return content;
            }

            // Browser may be running but couldn't reach either — return empty
            return string.Empty;
        }
        catch
        {
            // Browser not running or other error — return empty gracefully
            return string.Empty;
        }
    }

    private static string? ExtractContentFromPayload(System.Collections.Generic.IReadOnlyDictionary<string, object?>? payload)
    {
        // A missing payload or "content" key gives null, which the caller treats like a blank
        // reply.
        if (payload is null || !payload.TryGetValue("content", out var val))
            return null;

        // A JSON string element is unwrapped so it has no surrounding quotes; any other value
        // falls back to ToString.
        return val switch
        {
            JsonElement elt when elt.ValueKind == JsonValueKind.String => elt.GetString(),
            string s => s,
            _ => val?.ToString()
        };
    }
}
