/*
 * Prepares chat transcripts and error text around model calls for the tool-use engine.
 * BuildRequestMessagesWithTurnFreshness marks earlier tool results and the last earlier reply as
 * stale when workspace sources changed on disk, and puts a notice in front of the current user
 * turn. It finds mentions of those sources through BuildInvalidatedSourceMatchTokens,
 * ReferencesAnyInvalidatedSource and the boundary-aware ContainsBoundedPathToken. TrimTranscript,
 * ClampWindowToCurrentTurn, TryReduceTranscriptWindow, IsContextOverflow and EstimateRequestSize
 * size the transcript window, and FormatUserFacingError with its helpers turns provider exceptions
 * into short messages. The remaining helpers set the turn context around model work, deserialize
 * tool input and build permission consent requests.
 */
using SydeTor.Abstractions.Llm;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Compaction;
using SydeTor.Agent.Context;
using SydeTor.Agent.Context.WorkspaceSources;
using SydeTor.Agent.Observability;
using SydeTor.Agent.Permissions;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Tools;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Services;
using SydeTor.Skills.Models;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    /// <summary>
    /// Returns the input list itself when nothing is rewritten; otherwise returns a new list where
    /// only the affected messages are replaced by new ChatMessage instances, so the caller's
    /// messages are never mutated.
    /// </summary>
    internal static IReadOnlyList<ChatMessage> BuildRequestMessagesWithTurnFreshness(
        IReadOnlyList<ChatMessage> messages,
        WorkingContextState? workingContext,
        int currentTurnProviderStart)
    {
        if (workingContext == null || messages.Count == 0)
            return messages;

        var invalidated = workingContext.InvalidatedSources;
        var hasInvalidated = invalidated is { Count: > 0 };
        // A whitespace-only ephemeral block counts as absent, and a non-empty one is trimmed
        // before it is injected.
        var ephemeral = string.IsNullOrWhiteSpace(workingContext.EphemeralTurnContextBlock)
            ? null
            : workingContext.EphemeralTurnContextBlock.Trim();
        if (!hasInvalidated && ephemeral == null)
            return messages;

        // The supplied start is used only if it indexes a User message; otherwise currentTurnStart
        // is 0, which disables history rewriting, and the notice stays null, so nothing is
        // injected.
        var isCurrentTurnStartValid = currentTurnProviderStart >= 0 && currentTurnProviderStart < messages.Count
            && messages[currentTurnProviderStart].Role == ChatRole.User;
        var currentTurnStart = isCurrentTurnStartValid
                ? currentTurnProviderStart
                : 0;

        var matchTokens = hasInvalidated
            ? BuildInvalidatedSourceMatchTokens(invalidated!)
            : null;
        // Pre-scan of earlier turns: collect ids of tool calls whose JSON input names an
        // invalidated source, so their paired results are marked stale even when the result text
        // never mentions the path. It also records the last assistant message with visible text,
        // which receives the freshness suffix.
        HashSet<string>? supersededToolUseIds = null;
        var lastNonEmptyAssistantIndex = -1;
        if (hasInvalidated && currentTurnStart > 0)
        {
            supersededToolUseIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < currentTurnStart; i++)
            {
                var message = messages[i];
                if (message.Role == ChatRole.Assistant &&
                    message.Parts.Any(p => p is TextPart tp && !string.IsNullOrWhiteSpace(tp.Text)))
                {
                    lastNonEmptyAssistantIndex = i;
                }

                foreach (var part in message.Parts)
                {
                    if (part is ToolUsePart tu &&
                        !string.IsNullOrWhiteSpace(tu.Id) &&
                        ReferencesAnyInvalidatedSource(tu.Input.ToJsonString(), matchTokens!))
                    {
                        supersededToolUseIds.Add(tu.Id);
                    }
                }
            }
        }

        // With both invalidated sources and an ephemeral block, the notice is the updates block, a
        // blank line, then the ephemeral text; with only one of them it is that one alone.
        string? notice = null;
        if (isCurrentTurnStartValid)
        {
            var segments = new List<string>(2);
            if (hasInvalidated)
            {
                // The raw invalidated paths are listed here, not the normalized match tokens.
                var paths = string.Join(", ", invalidated!);
                segments.Add(
                    "<workspace-source-updates>\n" +
                    "The following workspace source(s) changed or were removed on disk since an earlier turn in this conversation: " +
                    paths +
                    ". Earlier assistant replies and earlier tool outputs in this chat for these sources are STALE and superseded. " +
                    "Do not repeat prior values from chat history. Use the fresh disk-validated <coding-context-pack> below and/or re-read current workspace files with tools before stating current state. " +
                    "If a previously cited file no longer exists, search for its current location or report that it is unavailable/UNKNOWN.\n" +
                    "</workspace-source-updates>");
            }

            if (ephemeral != null)
                segments.Add(ephemeral);
            notice = string.Join("\n\n", segments);
        }

        var result = new List<ChatMessage>(messages.Count);
        var changed = false;
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];

            // Superseded-snapshot history rewriting (before currentTurnStart only)
            if (i < currentTurnStart && hasInvalidated)
            {
                if (message.Parts.Any(p => p is ToolResultPart))
                {
                    List<ChatContentPart>? rewrittenParts = null;
                    for (var j = 0; j < message.Parts.Count; j++)
                    {
                        if (message.Parts[j] is not ToolResultPart trp)
                            continue;
                        // Results that already carry the prefix are skipped, so running this again
                        // on the same history does not stack prefixes.
                        if (trp.Content.StartsWith(SupersededSnapshotPrefix, StringComparison.Ordinal))
                            continue;

                        // A result is stale if its tool-use id was collected in the pre-scan or if
                        // its own content mentions an invalidated source.
                        var supersedes =
                            (supersededToolUseIds != null && supersededToolUseIds.Contains(trp.ToolUseId)) ||
                            (matchTokens != null && ReferencesAnyInvalidatedSource(trp.Content, matchTokens));
                        if (!supersedes)
                            continue;

                        // The parts list is copied only on the first stale result, so untouched
                        // messages are reused as they are.
                        rewrittenParts ??= message.Parts.ToList();
                        rewrittenParts[j] = trp with { Content = SupersededSnapshotPrefix + trp.Content };
                    }

                    if (rewrittenParts != null)
                    {
                        result.Add(new ChatMessage(message.Role, rewrittenParts));
                        changed = true;
                        // A message whose tool results were rewritten is emitted now and skips the
                        // assistant-suffix and notice checks below.
                        continue;
                    }
                }

                // The suffix goes on the last non-blank text part of the last earlier assistant
                // reply; a reply made only of tool calls or blank text is left unchanged.
                if (i == lastNonEmptyAssistantIndex)
                {
                    var lastText = -1;
                    for (var j = message.Parts.Count - 1; j >= 0; j--)
                    {
                        if (message.Parts[j] is TextPart tp && !string.IsNullOrWhiteSpace(tp.Text))
                        {
                            lastText = j;
                            break;
                        }
                    }

                    if (lastText >= 0)
                    {
                        var parts = message.Parts.ToList();
                        var text = ((TextPart)parts[lastText]).Text;
                        var suffix =
                            "\n\n[HOST FRESHNESS NOTICE: Workspace source(s) changed or were removed on disk after this reply (" +
                            string.Join(", ", invalidated!) +
                            "). Treat statements in this earlier reply about those sources as superseded.]";
                        parts[lastText] = new TextPart(text + suffix);
                        result.Add(new ChatMessage(message.Role, parts));
                        changed = true;
                        continue;
                    }
                }
            }

            // Notice is non-null only when the start index was validated, so this branch fires
            // only on the current turn's user message.
            if (i == currentTurnProviderStart && notice != null)
            {
                // Prepend to the first text part, or insert a leading text part
                var firstTextIdx = -1;
                // The first TextPart is chosen even if it is empty, in which case the notice
                // replaces it instead of being joined with a blank line.
                for (var j = 0; j < message.Parts.Count; j++)
                {
                    if (message.Parts[j] is TextPart)
                    {
                        firstTextIdx = j;
                        break;
                    }
                }

                List<ChatContentPart> parts;
                if (firstTextIdx >= 0)
                {
                    parts = message.Parts.ToList();
                    var original = ((TextPart)parts[firstTextIdx]).Text;
                    parts[firstTextIdx] =
                        new TextPart(string.IsNullOrEmpty(original) ? notice : notice + "\n\n" + original);
                }
                else
                {
                    // With no text part at all, such as a message of only images or tool parts,
                    // the notice becomes a new leading part.
                    parts = new List<ChatContentPart>(message.Parts.Count + 1)
                    {
                        new TextPart(notice)
                    };
                    parts.AddRange(message.Parts);
                }

                result.Add(new ChatMessage(message.Role, parts));
                changed = true;
                continue;
            }

            result.Add(message);
        }

        return changed ? result : messages;
    }

    /// <summary>
    /// Turns both JSON-escaped doubled backslashes and single backslashes into '/', so tool input
    /// serialized as "src\\\\a.cs" and plain text "src\\a.cs" both read "src/a.cs" and can match
    /// the same token. Text without a backslash is returned only trimmed.
    /// </summary>
    private static string NormalizeSourcePath(string path)
    {
        var normalized = path.Trim();
        if (!normalized.Contains('\\'))
            return normalized;
        return normalized.Replace("\\\\", "/", StringComparison.Ordinal)
            .Replace('\\', '/');
    }

    /// <summary>
    /// Each path yields its normalized form and its basename, deduplicated case-insensitively;
    /// "docs/AGENTS.md" gives "docs/AGENTS.md" and "AGENTS.md". A path without '/' adds only
    /// itself, and one ending in '/' gets no basename.
    /// </summary>
    private static List<string> BuildInvalidatedSourceMatchTokens(IReadOnlyList<string> invalidated)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in invalidated)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var normalized = NormalizeSourcePath(raw);
            if (normalized.Length > 0)
                tokens.Add(normalized);

            var lastSep = normalized.LastIndexOf('/');
            if (lastSep < 0 || lastSep + 1 >= normalized.Length)
                continue;
            var basename = normalized[(lastSep + 1)..];
            if (basename.Length > 0)
                tokens.Add(basename);
        }

        return tokens.ToList();
    }

    /// <summary>
    /// The whole text is normalized the same way as the tokens, and the scan stops at the first
    /// token found with valid boundaries; blank text or an empty token list gives false.
    /// </summary>
    private static bool ReferencesAnyInvalidatedSource(string text, IReadOnlyList<string> matchTokens)
    {
        if (string.IsNullOrWhiteSpace(text) || matchTokens.Count == 0)
            return false;

        var normalizedText = NormalizeSourcePath(text);
        foreach (var token in matchTokens)
        {
            if (ContainsBoundedPathToken(normalizedText, token))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Ordinal substring match with path/word boundaries so e.g. <c>run-build.md</c> does not match
    /// <c>not-run-build.md</c>, and short basenames (<c>AGENTS.md</c>, <c>.env</c>) do not match unrelated substrings.
    /// </summary>
    private static bool ContainsBoundedPathToken(string normalizedText, string token)
    {
        // The loop condition also covers a token longer than the text. Searching again from idx +
        // 1 finds later and overlapping hits, so "not-run-build.md run-build.md" still matches on
        // its second occurrence.
        var searchStart = 0;
        while (searchStart <= normalizedText.Length - token.Length)
        {
            var idx = normalizedText.IndexOf(token, searchStart, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return false;

            // Example: in "see not-run-build.md" the hit for "run-build.md" is preceded by '-',
            // which is not a leading boundary, so the search moves on.
            var leadingOk = idx == 0 || IsLeadingPathBoundary(normalizedText[idx - 1]);
            var end = idx + token.Length;
            var trailingOk = end >= normalizedText.Length || IsTrailingPathBoundary(normalizedText, end);
            if (leadingOk && trailingOk)
                return true;

            searchStart = idx + 1;
        }

        return false;
    }

    /// <summary>
    /// Leading boundaries include opening brackets, quotes, '=', ':' and ',' so that forms like
    /// path=docs/a.md or (docs/a.md) still match.
    /// </summary>
    private static bool IsLeadingPathBoundary(char c) =>
        char.IsWhiteSpace(c) || c is '/' or '\\' or '"' or '\'' or '(' or '[' or '<' or '>' or '{' or '`' or ':' or ';' or ',' or '=';

    /// <summary>
    /// Callers pass endIndex &lt; text.Length, so indexing text[endIndex] stays in range.
    /// </summary>
    private static bool IsTrailingPathBoundary(string text, int endIndex)
    {
        var c = text[endIndex];
        if (char.IsWhiteSpace(c) || c is '/' or '\\' or '"' or '\'' or ')' or ']' or '}' or '>' or '`' or ':' or ';' or ',' or '?' or '!')
            return true;

        // A trailing '.' counts only as punctuation, not as the start of a longer name like "AGENTS.md.bak"
        return c is '.' && (endIndex + 1 >= text.Length || !char.IsLetterOrDigit(text[endIndex + 1]));
    }

    /// <summary>
    /// Always returns a new list; a max of zero or less means no limit. Example: 10 messages with
    /// max 4 start at index 6; if indexes 6 and 7 are Tool messages the result holds only 2
    /// messages, and a tail made only of tool messages yields an empty list.
    /// </summary>
    internal static List<ChatMessage> TrimTranscript(IList<ChatMessage> transcript, int max)
    {
        if (max <= 0 || transcript.Count <= max)
            return transcript.ToList();

        var start = transcript.Count - max;

        // Avoid starting mid-tool-exchange (a tool-result message with no paired tool-use would confuse providers).
        while (start < transcript.Count && transcript[start].Role == ChatRole.Tool)
            start++;

        return transcript.Skip(start).ToList();
    }

    /// <summary>
    /// Puts the session's turn context into the accessor for the duration of work and restores the
    /// earlier value in finally, even if work throws. Sessions without a turn context run work with
    /// the accessor left untouched.
    /// </summary>
    private async Task<T> WithModelTurnContextAsync<T>(
        AgentSession session,
        Func<Task<T>> work)
    {
        if (session.TurnContext == null)
            return await work().ConfigureAwait(false);

        var accessor = _turnContext ?? new AsyncLocalCurrentTurnContextAccessor();
        var prior = accessor.Current;
        accessor.Current = session.TurnContext;
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            accessor.Current = prior;
        }
    }

    /// <summary>
    /// A non-positive limit means unlimited and passes through; otherwise the window never drops
    /// below the current turn, so a limit of 4 with a 6-message turn becomes 6.
    /// </summary>
    internal static int ClampWindowToCurrentTurn(int limit, int currentTurnMessageCount) =>
        limit <= 0 ? limit : Math.Max(limit, currentTurnMessageCount);

    /// <summary>
    /// Halves the window each call, never below the current turn, and returns false once it cannot
    /// shrink further. Example: 40 messages, limit 0 and a 6-message turn give 20, then 10, then 6
    /// (10 / 2 = 5 is raised to 6), and the next call returns false.
    /// </summary>
    internal static bool TryReduceTranscriptWindow(
        IList<ChatMessage> transcript,
        ref int currentLimit,
        int? currentTurnMessageCount = null)
    {
        if (transcript.Count == 0)
            return false;

        int currentTurnCount;
        if (currentTurnMessageCount.HasValue)
        {
            currentTurnCount = currentTurnMessageCount.Value;
            // An explicit count is clamped to at least 1 and at most the transcript length.
            currentTurnCount = Math.Clamp(currentTurnCount, 1, transcript.Count);
        }
        else
        {
            // The current turn is everything from the last user message to the end of the transcript.
            var lastUserIdx = -1;
            for (var i = transcript.Count - 1; i >= 0; i--)
            {
                if (transcript[i].Role == ChatRole.User)
                {
                    lastUserIdx = i;
                    break;
                }
            }

            // Without any user message the current turn counts as just the last message.
            currentTurnCount = lastUserIdx < 0 ? 1 : transcript.Count - lastUserIdx;
        }

        // A non-positive limit means the whole transcript is currently in the window.
        var currentTake = currentLimit <= 0 ? transcript.Count : Math.Min(currentLimit, transcript.Count);

        if (currentTake <= currentTurnCount)
            return false;

        // Halve the window, but never below the current turn.
        var newTake = Math.Max(currentTurnCount, currentTake / 2);
        if (newTake >= currentTake)
            return false;

        currentLimit = newTake;
        return true;
    }

    /// <summary>
    /// A JsonObject target gets a deep clone, so the handler cannot change the caller's input.
    /// Other types go through a JSON round trip with the shared SerializerOptions, and a null
    /// result, as from a literal null, falls back to a default instance of the type.
    /// </summary>
    private static object DeserializeInput(JsonObject input, Type targetType)
    {
        if (targetType == typeof(JsonObject))
            return input.DeepClone();

        return System.Text.Json.JsonSerializer.Deserialize(input.ToJsonString(SerializerOptions), targetType, SerializerOptions)
            ?? Activator.CreateInstance(targetType)
            ?? throw new InvalidOperationException($"Could not instantiate {targetType.FullName} from tool input.");
    }

    /// <summary>
    /// Checked in order: model-policy message verbatim, balance or authentication category,
    /// failover, HTTP status in the message prefix, then the prefix itself. Example: "Foo streaming
    /// call failed with 429. Body: {...}" gives provider "Foo", status 429 and a rate-limit message
    /// that includes the provider's own text when the body yields one.
    /// </summary>
    internal static string FormatUserFacingError(Exception ex)
    {
        if (ex is LlmModelRequestUnavailableException modelPolicy)
            return modelPolicy.Message;

        var providerHint = FailedProviderName(ex);

        // FailedProviderName splits messages on the same ". Body:" marker, so both places must
        // change together.
        const string EndStreamSuffix = ". Body:";
        var category = ClassifyTerminalFailure(ex);
        if (category != null)
        {
            switch (category)
            {
                case LlmFailureCategory.InsufficientBalance:
                    return $"{(providerHint ?? "The AI provider")} does not have enough credit or quota left for this request. Add credit with the provider or choose a different model, then try again.";
                case LlmFailureCategory.AuthenticationInvalid:
                    return $"{(providerHint ?? "The AI provider")} rejected the request (authentication failed). Update the API key or sign-in for this provider in Settings, then try again.";
            }
        }

        var message = ex.Message ?? string.Empty;
        if (ex is LlmFailoverException)
        {
            return "The AI provider failed, and so did the backup model I tried. Please try again in a moment, or switch models in Settings.";
        }

        string prefix = message;
        string? body = null;
        // A marker at index 0 is not treated as a split, leaving the whole message as the prefix.
        int bodyIdx = message.IndexOf(EndStreamSuffix, StringComparison.Ordinal);
        if (bodyIdx > 0)
        {
            prefix = message.Substring(0, bodyIdx);
            body = message.Substring(bodyIdx + EndStreamSuffix.Length).Trim();
        }

        var providerMessage = ExtractProviderErrorMessage(body);
        var providerName = ExtractProviderName(prefix);
        var friendlyName = string.IsNullOrEmpty(providerName) ? "The AI provider" : providerName;

        // Match an HTTP status code that is a bare token, not the start of a comma-grouped number like "429,000".
        var statusMatch = Regex.Match(prefix, @"(?<![,\d])([4-5]\d{2})(?![,\d])");
        if (statusMatch.Success)
        {
            var code = statusMatch.Groups[1].Value;
            return code switch
            {
                "401" or "403" => $"{friendlyName} rejected the request (authentication failed). Re-enter the API key in Settings.",
                "429" => !string.IsNullOrWhiteSpace(providerMessage)
                    ? $"{friendlyName} is rate-limiting: {providerMessage} — wait or switch model."
                    : $"{friendlyName} is rate-limiting requests. Wait a moment, or switch to a different model.",
                "400" => !string.IsNullOrWhiteSpace(providerMessage)
                    ? $"{friendlyName} rejected the request: {providerMessage}"
                    : $"{friendlyName} rejected the request (HTTP {code}). See the log for details.",
                _ => !string.IsNullOrWhiteSpace(providerMessage)
                    ? $"{friendlyName} returned HTTP {code}: {providerMessage}"
                    : $"{friendlyName} returned HTTP {code}. See the log for details."
            };
        }

        // Long prefixes are cut to 200 characters plus an ellipsis.
        if (prefix.Length > 200)
            prefix = prefix.Substring(0, 200) + "…";
        return !string.IsNullOrWhiteSpace(prefix)
            ? prefix
            : "The AI request failed. See the log for details.";
    }

    /// <summary>
    /// The first failover exception in the inner chain decides, by its stored primary category or
    /// else by classifying its primary error. Without one, only the outer exception is classified
    /// and inner exceptions are not inspected; a null failure gives null.
    /// </summary>
    internal static LlmFailureCategory? ClassifyTerminalFailure(Exception failure)
    {
        if (failure == null)
            return null;

        for (var cur = failure; cur != null; cur = cur.InnerException)
        {
            if (cur is LlmFailoverException failoverEx)
                return failoverEx.PrimaryCategory
                    ?? LlmErrorPolicy.Classify(failoverEx.PrimaryError);
        }

        return LlmErrorPolicy.Classify(failure);
    }

    /// <summary>
    /// A non-empty provider on a failover's primary attempt wins; otherwise the provider name is
    /// parsed from the part of the message before ". Body:".
    /// </summary>
    private static string? FailedProviderName(Exception failure)
    {
        for (var cur = failure; cur != null; cur = cur.InnerException)
        {
            if (cur is LlmFailoverException failoverEx && failoverEx.Primary?.Provider is { Length: > 0 } provider)
                return provider;
        }

        var message = failure.Message ?? string.Empty;
        var bodyIdx = message.IndexOf(". Body:", StringComparison.Ordinal);
        var prefix = bodyIdx > 0 ? message.Substring(0, bodyIdx) : message;
        return ExtractProviderName(prefix);
    }

    /// <summary>
    /// The name must open the prefix, be at least two characters and be directly followed by one of
    /// the listed failure phrases. "Foo streaming call failed" gives "Foo", while "Foo Bar call
    /// failed" gives null.
    /// </summary>
    private static string? ExtractProviderName(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return null;
        var match = Regex.Match(prefix,
            @"^([A-Za-z][A-Za-z0-9_.@-]+)\s+(?:streaming\s+call\s+failed|API\s+call\s+failed|call\s+failed|request\s+failed)",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return match.Groups[1].Value;
    }

    /// <summary>
    /// A rough size in characters, not tokens: system prompt, tool names, descriptions and schemas,
    /// and every message part. JSON parts count by their serialized length, and part types not
    /// listed count as zero.
    /// </summary>
    internal static int EstimateRequestSize(ChatToolUseRequest request)
    {
        var chars = request.SystemPrompt?.Length ?? 0;
        foreach (var tool in request.Tools)
        {
            chars += tool.Name.Length;
            chars += tool.Description?.Length ?? 0;
            chars += tool.InputSchema?.ToJsonString().Length ?? 0;
        }

        foreach (var message in request.Messages)
        {
            foreach (var part in message.Parts)
            {
                chars += part switch
                {
                    TextPart text => text.Text.Length,
                    ToolUsePart toolUse => toolUse.Name.Length + (toolUse.Input?.ToJsonString().Length ?? 0),
                    ToolResultPart toolResult => toolResult.Content.Length,
                    ReasoningPart reasoning => reasoning.Text.Length,
                    ResponsesReasoningPart reasoningItem => reasoningItem.Item.ToJsonString().Length,
                    ResponsesCompactionPart compaction => compaction.Items.ToJsonString().Length,
                    _ => 0
                };
            }
        }

        return chars;
    }

    /// <summary>
    /// Walks the whole inner chain. A failover counts if its primary, fallback or any recorded
    /// attempt is a context overflow; any other exception is classified by LlmErrorPolicy. At every
    /// level the message text is also checked against the known overflow phrases.
    /// </summary>
    internal static bool IsContextOverflow(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is LlmFailoverException failoverEx)
            {
                if (failoverEx.PrimaryCategory == LlmFailureCategory.ContextOverflow ||
                    failoverEx.FallbackCategory == LlmFailureCategory.ContextOverflow ||
                    failoverEx.Attempts.Any(attempt => attempt.Category == LlmFailureCategory.ContextOverflow))
                    return true;
            }
            else if (LlmErrorPolicy.Classify(cur) == LlmFailureCategory.ContextOverflow)
                return true;

            if (IsLegacyContextOverflowMessage(cur.Message))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring checks; messages about per-minute token limits or rate limits
    /// that mention tokens are also treated as context overflow here.
    /// </summary>
    private static bool IsLegacyContextOverflowMessage(string? message)
    {
        var msg = message ?? string.Empty;
        if (msg.Length == 0)
            return false;
        if (msg.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("context_length_exceeded", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("context length", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("maximum context length", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("Request too large", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("tokens per min", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("rate_limit_exceeded", StringComparison.OrdinalIgnoreCase) &&
            msg.Contains("tokens", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("tokens", StringComparison.OrdinalIgnoreCase) &&
            msg.Contains("maximum", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// The side effect is worked out from this call's typed input, so the same tool can need
    /// different permissions on different calls. When BuildPermissionForTool yields no permission,
    /// null is returned and no consent is asked; otherwise the request carries that single
    /// permission, with the tool id put in SkillId behind a "tool:" prefix.
    /// </summary>
    private static PermissionConsentRequest? TryBuildPermissionRequest(
        AgentSession session,
        ToolDescriptor descriptor,
        object? typedInput)
    {
        var effectiveSideEffect = descriptor.EffectiveSideEffect(typedInput);
        var permission = BuildPermissionForTool(descriptor, effectiveSideEffect);
        if (permission == null)
            return null;

        return new PermissionConsentRequest
        {
            SkillId = "tool:" + descriptor.ToolId,
            SkillName = ToolApprovalDisplayName(descriptor, effectiveSideEffect),
            FunctionName = BuildApprovalFunctionName(descriptor, typedInput),
            SessionId = session.ConversationId,
            MissingPermissions = [permission]
        };
    }
}
