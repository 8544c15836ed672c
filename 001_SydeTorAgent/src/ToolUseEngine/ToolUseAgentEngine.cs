/*
 * Rewrites and inspects the message list sent to the model on each pass of the tool-use loop, and
 * handles what happens after a request fails. When workspace sources are invalidated, the
 * invalidated paths are turned into match tokens. Earlier tool calls and results that mention
 * those tokens are prefixed as superseded, the last earlier assistant reply gets a caveat, and the
 * current user turn gets a notice plus the ephemeral context block. Transcript windows are
 * trimmed, and halved on overflow retries, without cutting into the current turn or leaving tool
 * results at the front. Failures are walked along the inner-exception chain to detect context
 * overflow, credit and authentication problems and to build one short message for the user.
 * Side-effecting tools yield a consent request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Services;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Executes the provider-neutral tool loop in front of ordinary skill functions.
/// </summary>
public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    /// <summary>
    /// Prepends the ephemeral turn context block (and, when workspace sources were
    /// invalidated, a freshness notice) to the current user turn. Marks earlier tool
    /// results referencing invalidated sources and the last prior assistant reply as superseded.
    /// Returns <b>the same list instance</b> when nothing changed (callers may use reference equality).
    /// </summary>
    /// <remarks>
    /// Invariants: an unchanged reference is the zero-copy contract; marker match is bounded path tokens; <see cref="SupersededSnapshotPrefix"/> blocks annotation on repeat.
    /// </remarks>
    internal static IReadOnlyList<ChatMessage> BuildRequestMessagesWithTurnFreshness(
        IReadOnlyList<ChatMessage> messages,
        WorkingContextState workingContext,
        int currentTurnProviderStart)
    {
        // A null working context or an empty list returns the input instance itself, so callers
        // comparing by reference see "no change".
        if (workingContext is null || messages.Count == 0)
        {
            return messages;
        }

        // Nothing is copied up to this point. Both checks below must fail before any work is done.
        var invalidated = workingContext.InvalidatedSources;
        var hasInvalidated = invalidated is not null && invalidated.Count > 0;
        var ephemeralBlock = string.IsNullOrWhiteSpace(workingContext.EphemeralTurnContextBlock)
            ? null
            : workingContext.EphemeralTurnContextBlock.Trim();

        // With no invalidated sources and no blank-free ephemeral block there is nothing to add,
        // so the original instance is returned.
        if (!hasInvalidated && ephemeralBlock is null)
        {
            return messages;
        }

        // The turn window counts only when the index is in range and points at a User message.
        // Otherwise the history prefix is empty and no freshness block is built, so every message
        // is copied unchanged and the original list is returned.
        var hasTurnWindow = currentTurnProviderStart >= 0
            && currentTurnProviderStart < messages.Count
            && messages[currentTurnProviderStart].Role == ChatRole.User;
        var historyPrefixLength = hasTurnWindow ? currentTurnProviderStart : 0;

        // Tool-result / provenance pass only applies when a source was edited/removed.
        List<string>? matchTokens = null;
        HashSet<string>? supersededToolUseIds = null;
        var lastPriorAssistantIndex = -1;

        // The history scan needs both invalidated sources and at least one message before the
        // current turn. Otherwise matchTokens and supersededToolUseIds stay null, and the later
        // matching checks treat them as "no match".
        if (hasInvalidated && historyPrefixLength > 0)
        {
            matchTokens = BuildInvalidatedSourceMatchTokens(invalidated!);
            supersededToolUseIds = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < historyPrefixLength; i++)
            {
                var message = messages[i];
                // The index keeps moving forward, so after the loop it holds the latest prefix
                // assistant message that has non-blank text. That message alone receives the
                // caveat.
                if (message.Role == ChatRole.Assistant
                    && message.Parts.Any(part => part is TextPart text && !string.IsNullOrWhiteSpace(text.Text)))
                {
                    lastPriorAssistantIndex = i;
                }

                foreach (var part in message.Parts)
                {
                    // Tool-use inputs are checked through their JSON text. Matching ids are
                    // recorded so that a later tool result is marked even when its own content
                    // never names the path.
                    if (part is ToolUsePart toolUse
                        && !string.IsNullOrWhiteSpace(toolUse.Id)
                        && ReferencesAnyInvalidatedSource(
                            toolUse.Input.ToJsonString(),
                            matchTokens!))
                    {
                        supersededToolUseIds.Add(toolUse.Id);
                    }
                }
            }
        }

        string? freshnessBlock = null;
        // The notice comes first and the ephemeral block follows, separated by a blank line. If
        // either part is absent, the other stands alone.
        if (hasTurnWindow)
        {
            var blocks = new List<string>(2);
            if (hasInvalidated)
            {
                var summary = string.Join(", ", invalidated!);
                blocks.Add(
                    "<workspace-source-updates>\n"
                    + "The following workspace source(s) changed or were removed on disk since an earlier turn in this conversation: "
                    + summary
                    + ". Earlier assistant replies and earlier tool outputs in this chat for these sources are STALE and superseded. "
                    + "Do not repeat prior values from chat history. Use the fresh disk-validated <coding-context-pack> below and/or re-read current workspace files with tools before stating current state. "
                    + "If a previously cited file no longer exists, search for its current location or report that it is unavailable/UNKNOWN.\n"
                    + "</workspace-source-updates>");
            }

            if (ephemeralBlock is not null)
            {
                blocks.Add(ephemeralBlock);
            }

            freshnessBlock = string.Join("\n\n", blocks);
        }

        // The rebuilt list is always filled, but it is returned only when at least one message was
        // replaced. Each message takes at most one of the branches below, because each branch ends
        // with continue.
        var rebuilt = new List<ChatMessage>(messages.Count);
        var changed = false;

        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            var isPrefix = index < historyPrefixLength;

            // Historical tool results tied to invalidated sources.
            if (isPrefix && hasInvalidated
                && message.Parts.Any(part => part is ToolResultPart))
            {
                List<ChatContentPart>? newParts = null;
                for (var partIndex = 0; partIndex < message.Parts.Count; partIndex++)
                {
                    if (message.Parts[partIndex] is not ToolResultPart toolResult)
                    {
                        continue;
                    }

                    // Results that already carry the prefix are skipped, so running this again
                    // over stored history does not stack the prefix.
                    if (toolResult.Content.StartsWith(SupersededSnapshotPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var idMatches = supersededToolUseIds is not null
                        && supersededToolUseIds.Contains(toolResult.ToolUseId);
                    var textMatches = matchTokens is not null
                        && ReferencesAnyInvalidatedSource(toolResult.Content, matchTokens);
                    if (!idMatches && !textMatches)
                    {
                        continue;
                    }

                    // The part list is copied lazily on the first result that needs marking, and
                    // later matches reuse the same copy.
                    newParts ??= message.Parts.ToList();
                    newParts[partIndex] = toolResult with
                    {
                        Content = SupersededSnapshotPrefix + toolResult.Content
                    };
                }

                // When none of the message's tool results needed marking, control falls through.
                // This lets the same message still be considered for the assistant caveat.
                if (newParts is not null)
                {
                    rebuilt.Add(new ChatMessage(message.Role, newParts));
                    changed = true;
                    continue;
                }
            }

            // Labelled assistant caveat on the last prior assistant reply with text.
            if (isPrefix
                && hasInvalidated
                && index == lastPriorAssistantIndex)
            {
                // The caveat is appended to the last non-blank text part, scanning backwards. A
                // message whose text parts are all blank is left as it is.
                var textIndex = -1;
                for (var partIndex = message.Parts.Count - 1; partIndex >= 0; partIndex--)
                {
                    if (message.Parts[partIndex] is TextPart textPart && !string.IsNullOrWhiteSpace(textPart.Text))
                    {
                        textIndex = partIndex;
                        break;
                    }
                }

                if (textIndex >= 0)
                {
                    var parts = message.Parts.ToList();
                    var original = ((TextPart)parts[textIndex]).Text;
                    var caveat = "\n\n[HOST FRESHNESS NOTICE: Workspace source(s) changed or were removed on disk after this reply ("
                        + string.Join(", ", invalidated!)
                        + "). Treat statements in this earlier reply about those sources as superseded.]";
                    parts[textIndex] = new TextPart(original + caveat);
                    rebuilt.Add(new ChatMessage(message.Role, parts));
                    changed = true;
                    continue;
                }
            }

            // Ephemeral turn-start context (and optional freshness prefix) on current window.
            if (index == currentTurnProviderStart && freshnessBlock is not null)
            {
                // The first text part, even an empty one, receives the block. For example, text
                // "fix it" becomes the block, a blank line, then "fix it". An empty text becomes
                // the block alone.
                var textIndex = -1;
                for (var partIndex = 0; partIndex < message.Parts.Count; partIndex++)
                {
                    if (message.Parts[partIndex] is TextPart)
                    {
                        textIndex = partIndex;
                        break;
                    }
                }

                List<ChatContentPart> newParts;
                if (textIndex >= 0)
                {
                    newParts = message.Parts.ToList();
                    var original = ((TextPart)newParts[textIndex]).Text;
                    newParts[textIndex] = new TextPart(
                        string.IsNullOrEmpty(original)
                            ? freshnessBlock
                            : freshnessBlock + "\n\n" + original);
                }
                else
                {
                    // When the message has no text part at all, for example one carrying only
                    // non-text parts, a new text part is placed in front of the existing parts.
                    newParts = new List<ChatContentPart>(message.Parts.Count + 1)
                    {
                        new TextPart(freshnessBlock)
                    };
                    newParts.AddRange(message.Parts);
                }

                rebuilt.Add(new ChatMessage(message.Role, newParts));
                changed = true;
                continue;
            }

            rebuilt.Add(message);
        }

        // Returning the original instance when nothing changed keeps the zero-copy contract
        // described above.
        return changed ? rebuilt : messages;
    }

    /// <summary>
    /// Normalizes path separators to forward slashes for token matching (not for path rebasing).
    /// </summary>
    private static string NormalizeSourcePath(string path)
    {
        // The early return skips allocation for the common case of text that has no backslashes.
        var trimmed = path.Trim();
        if (!trimmed.Contains('\\'))
        {
            return trimmed;
        }

        // Escaped pairs are replaced first. JSON text, such as tool inputs serialized with
        // ToJsonString, writes each backslash as two, so "src\\\\Foo.cs" becomes "src/Foo.cs"
        // rather than "src//Foo.cs".
        return trimmed.Replace("\\\\", "/", StringComparison.Ordinal).Replace('\\', '/');
    }

    /// <summary>
    /// Marker tokens for invalidated workspace sources: full normalized path and basename.
    /// </summary>
    private static List<string> BuildInvalidatedSourceMatchTokens(IReadOnlyList<string> invalidated)
    {
        // The case-insensitive set removes duplicates such as two paths with the same basename, or
        // the same path with different casing.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in invalidated)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var normalized = NormalizeSourcePath(path);
            if (normalized.Length > 0)
            {
                tokens.Add(normalized);
            }

            // For "src\Foo.cs" the tokens are "src/Foo.cs" and "Foo.cs". A path with no slash
            // gives only itself. A path ending in a slash gives no basename, because nothing
            // follows the slash.
            var lastSlash = normalized.LastIndexOf('/');
            if (lastSlash >= 0 && lastSlash + 1 < normalized.Length)
            {
                var basename = normalized[(lastSlash + 1)..];
                if (basename.Length > 0)
                {
                    tokens.Add(basename);
                }
            }
        }

        return tokens.ToList();
    }

    /// <summary>
    /// Conservative path-bounded match; avoids substring hits on prose.
    /// </summary>
    private static bool ReferencesAnyInvalidatedSource(
        string? text,
        IReadOnlyList<string> matchTokens)
    {
        // Blank text or an empty token list never matches. The text is normalized the same way as
        // the tokens, so backslash and forward-slash spellings compare equal.
        if (string.IsNullOrWhiteSpace(text) || matchTokens.Count == 0)
        {
            return false;
        }

        var normalizedText = NormalizeSourcePath(text);
        foreach (var token in matchTokens)
        {
            if (ContainsBoundedPathToken(normalizedText, token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="token"/> appears in <paramref name="normalizedText"/> as a full path/file token.
    /// </summary>
    private static bool ContainsBoundedPathToken(string normalizedText, string token)
    {
        var searchFrom = 0;
        // The loop stops once the remaining text is shorter than the token. Tokens are never
        // empty, so every pass advances searchFrom.
        while (searchFrom <= normalizedText.Length - token.Length)
        {
            var index = normalizedText.IndexOf(token, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            // A hit counts only when both of its ends fall on a boundary. In "MyFoo.cs" the token
            // "Foo.cs" fails on the left because of "y", so the search resumes one character after
            // that hit.
            var leftOk = index == 0 || IsLeadingPathBoundary(normalizedText[index - 1]);
            var endIndex = index + token.Length;
            // The end of the text always counts as a boundary. This is checked before
            // IsTrailingPathBoundary so that it never indexes past the end.
            var rightOk = endIndex >= normalizedText.Length || IsTrailingPathBoundary(normalizedText, endIndex);
            if (leftOk && rightOk)
            {
                return true;
            }

            searchFrom = index + 1;
        }

        return false;
    }

    /// <summary>
    /// The slash characters are included so that a basename token matches after its directory, as
    /// with "Foo.cs" inside "src/Foo.cs".
    /// </summary>
    private static bool IsLeadingPathBoundary(char c) =>
        char.IsWhiteSpace(c) || c is '/' or '\\' or '"' or '\'' or '`' or '(' or ',' or ':' or ';' or '<' or '=' or '>' or '[' or '{';

    private static bool IsTrailingPathBoundary(string text, int endIndex)
    {
        var c = text[endIndex];
        // The leading and trailing sets differ: closing brackets and "?" and "!" may follow a
        // path, and opening brackets and "=" may precede one.
        if (char.IsWhiteSpace(c) || c is '/' or '\\' or '"' or '\'' or '`' or ')' or ']' or '}' or ',' or ';' or ':' or '>' or '?' or '!')
        {
            return true;
        }

        // Allow terminal sentence punctuation after the token (e.g. "See src/Foo.cs.").
        return c == '.' && (endIndex + 1 >= text.Length || !char.IsLetterOrDigit(text[endIndex + 1]));
    }

    /// <summary>
    /// Bounds a prior-turn transcript to the latest <paramref name="max"/> messages.
    /// Advances the start past any leading orphan tool-result messages whose
    /// matching tool-use sat in the dropped prefix.
    /// </summary>
    internal static List<ChatMessage> TrimTranscript(IList<ChatMessage> transcript, int max)
    {
        // A non-positive max means "no limit". Either way a new list is returned, never the
        // caller's instance.
        if (max <= 0 || transcript.Count <= max)
        {
            return [.. transcript];
        }

        // For 10 messages and max 4, start is 6. If messages 6 and 7 are Tool messages, start
        // moves to 8 and only 2 are kept. The result can therefore be shorter than max, and is
        // empty when every kept message has the Tool role.
        var start = transcript.Count - max;
        while (start < transcript.Count && transcript[start].Role == ChatRole.Tool)
        {
            start++;
        }

        return [.. transcript.Skip(start)];
    }

    /// <summary>
    /// Runs work with the session's turn context installed as Current, and restores the previous
    /// value in the finally block even when work throws. Sessions without a turn context run work
    /// with no change.
    /// </summary>
    private async Task<T> WithModelTurnContextAsync<T>(
        AgentSession session,
        Func<Task<T>> work)
    {
        if (session.TurnContext is null)
        {
            return await work().ConfigureAwait(false);
        }

        // A fresh accessor is used when the _turnContext field is null.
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
    /// Raises a positive window <paramref name="limit"/> so it never drops below
    /// <paramref name="currentTurnMessageCount"/>.
    /// </summary>
    /// <remarks>
    /// A non-positive <paramref name="limit"/> is returned unchanged (<paramref name="currentTurnMessageCount"/> ignored).
    /// </remarks>
    internal static int ClampWindowToCurrentTurn(int limit, int currentTurnMessageCount)
    {
        // For limit 4 with 6 current-turn messages the result is 6. A limit of 0 stays 0, meaning
        // no limit.
        return limit <= 0 ? limit : Math.Max(limit, currentTurnMessageCount);
    }

    /// <summary>
    /// Reduces the prior-turn window for an overflow retry without dropping the
    /// messages of the CURRENT user turn (always the tail). With
    /// <paramref name="currentTurnMessageCount"/> the current turn is exactly
    /// those messages; without it (the unit-test path) the current turn is
    /// inferred from the last <see cref="ChatRole.User"/> message — the shape
    /// the loop always has mid-request, since the user turn sits at the tail.
    /// </summary>
    internal static bool TryReduceTranscriptWindow(
        IList<ChatMessage> transcript,
        ref int currentLimit,
        int? currentTurnMessageCount = null)
    {
        // An empty transcript gives nothing to reduce, and the limit is left untouched.
        if (transcript.Count == 0)
        {
            return false;
        }

        int currentTurn;
        if (currentTurnMessageCount is int known)
        {
            // A supplied count is clamped to between 1 and the transcript length, so a zero or an
            // oversized count still leaves a valid current turn.
            currentTurn = Math.Clamp(known, 1, transcript.Count);
        }
        else
        {
            var lastUser = -1;
            for (var i = transcript.Count - 1; i >= 0; i--)
            {
                if (transcript[i].Role == ChatRole.User)
                {
                    lastUser = i;
                    break;
                }
            }

            // The current turn runs from the last User message to the end. With no User message,
            // only the final message is protected.
            currentTurn = lastUser < 0 ? 1 : transcript.Count - lastUser;
        }

        // A non-positive limit means the whole transcript is in the window. The new limit is then
        // derived from the transcript length.
        var priorEnd = currentLimit <= 0 ? transcript.Count : Math.Min(currentLimit, transcript.Count);
        if (priorEnd <= currentTurn)
        {
            return false;
        }

        // Each call halves the window but never goes below the current turn. For 20 messages with
        // a 3-message turn, successive calls give 10, 5 and 3. The next call returns false because
        // 3 is not greater than 3.
        var next = Math.Max(currentTurn, priorEnd / 2);
        if (next >= priorEnd)
        {
            return false;
        }

        currentLimit = next;
        return true;
    }

    /// <summary>
    /// Turns a tool's JSON input into the handler's parameter type.
    /// </summary>
    private static object DeserializeInput(JsonObject input, Type targetType)
    {
        if (targetType == typeof(JsonObject))
        {
            // A JsonObject target gets a deep clone, so changes made to the result do not reach
            // the caller's input node.
            return input.DeepClone();
        }

        // When deserialization yields null, a default instance of the target type is created
        // instead. The exception is thrown only if that instance is also null.
        return JsonSerializer.Deserialize(input.ToJsonString(SerializerOptions), targetType, SerializerOptions)
            ?? Activator.CreateInstance(targetType)
            ?? throw new InvalidOperationException($"Could not instantiate {targetType.FullName} from tool input.");
    }

    /// <summary>
    /// Renders a request failure as a concise, user-readable sentence for
    /// surfacing in the UI. Distinguishes credit, authentication and rate-limit
    /// failures and HTTP status codes; everything else collapses to the head of
    /// the underlying exception message.
    /// </summary>
    internal static string FormatUserFacingError(Exception ex)
    {
        // This exception's message is shown as it stands, ahead of every other classification.
        if (ex is LlmModelRequestUnavailableException missing)
        {
            return missing.Message;
        }

        // The provider name comes first from a failover's primary attempt and otherwise from the
        // message head. It is used only in the credit and authentication texts below.
        var providerForFallback = FailedProviderName(ex);

        // Authoritative path: classify the failure chain via the shared
        // LlmErrorPolicy walker.
        switch (ClassifyTerminalFailure(ex))
        {
            case LlmFailureCategory.InsufficientBalance:
                return $"{providerForFallback ?? "The AI provider"} does not have enough credit or quota left for this request. Add credit with the provider or choose a different model, then try again.";
            case LlmFailureCategory.AuthenticationFailure:
                return $"{providerForFallback ?? "The AI provider"} rejected the request (authentication failed). Update the API key or sign-in for this provider in Settings, then try again.";
        }

        var message = ex.Message ?? string.Empty;

        // Any other failover exception gets the generic two-model text. Its message is never
        // parsed for HTTP codes.
        if (ex is LlmFailoverException)
        {
            // Reached when the chain walker found no credit/auth failure; keep a
            // generic message for BYO/exhausted-tier failures.
            return "The AI provider failed, and so did the backup model I tried. Please try again in a moment, or switch models in Settings.";
        }

        // Pull the first line (method-attributed prefix) off; the body is the
        // tail after ". Body:".
        var head = message;
        string? body = null;
        var bodyIdx = message.IndexOf(". Body:", StringComparison.Ordinal);
        // The index must be greater than 0, so a message that starts with ". Body:" keeps the
        // whole message as its head and has no body.
        if (bodyIdx > 0)
        {
            head = message.Substring(0, bodyIdx);
            body = message[(bodyIdx + ". Body:".Length)..].Trim();
        }

        // Pull a structured {"error":{"message":"..."}} field out of the body
        // if we can; providers vary in shape so this is best-effort.
        var bodyMessage = ExtractProviderErrorMessage(body);

        // Figure out the provider name from the head ("Venice AI streaming
        // call failed (HTTP 429" or similar) when present.
        var provider = ExtractProviderName(head);
        var providerLabel = string.IsNullOrEmpty(provider) ? "The AI provider" : provider;

        // Matches a 4xx or 5xx code that has no digit or comma directly on either side. "(HTTP
        // 429" yields 429, while "1,400" and "4000" yield nothing.
        var statusMatch = Regex.Match(head, @"(?<![,\d])([4-5]\d{2})(?![,\d])");
        if (statusMatch.Success)
        {
            var status = statusMatch.Groups[1].Value;
            // Arm order matters: "400" with a provider message is tested before plain "400", and
            // the guarded default is tested before the bare one.
            return status switch
            {
                "429" => string.IsNullOrWhiteSpace(bodyMessage)
                    ? $"{providerLabel} is rate-limiting requests. Wait a moment, or switch to a different model."
                    : $"{providerLabel} is rate-limiting: {bodyMessage!} — wait or switch model.",
                "400" when !string.IsNullOrWhiteSpace(bodyMessage) =>
                    $"{providerLabel} rejected the request: {bodyMessage}",
                "400" => $"{providerLabel} rejected the request (HTTP {status}). See the log for details.",
                "401" or "403" => $"{providerLabel} rejected the request (authentication failed). Re-enter the API key in Settings.",
                _ when !string.IsNullOrWhiteSpace(bodyMessage) =>
                    $"{providerLabel} returned HTTP {status}: {bodyMessage}",
                _ => $"{providerLabel} returned HTTP {status}. See the log for details."
            };
        }

        // Fall through: show the head of the raw message, truncated so the
        // chat stays readable for the small number of cases that still hit us.
        if (head.Length > 200)
        {
            head = head.Substring(0, 200) + "…";
        }

        return string.IsNullOrWhiteSpace(head)
            ? "The AI request failed. See the log for details."
            : head;
    }

    /// <summary>
    /// Maps any failure (including legacy chains without a populated
    /// <see cref="LlmFailoverException.PrimaryCategory"/>) to a terminal
    /// category via the shared <see cref="LlmErrorPolicy"/> walker.
    /// </summary>
    internal static LlmFailureCategory? ClassifyTerminalFailure(Exception? failure)
    {
        if (failure is null)
        {
            return null;
        }

        // The outermost failover exception in the chain decides. Its stored primary category is
        // preferred, and the policy classifies its primary error only when that category is
        // absent.
        for (Exception? probe = failure; probe is not null; probe = probe.InnerException)
        {
            if (probe is LlmFailoverException failover)
            {
                return failover.PrimaryCategory ?? LlmErrorPolicy.Classify(failover.PrimaryError);
            }
        }

        // With no failover exception anywhere in the chain, the top-level failure is classified as
        // a whole.
        return LlmErrorPolicy.Classify(failure);
    }

    private static string? FailedProviderName(Exception failure)
    {
        for (Exception? probe = failure; probe is not null; probe = probe.InnerException)
        {
            if (probe is LlmFailoverException failover && !string.IsNullOrEmpty(failover.Primary?.Provider))
            {
                return failover.Primary!.Provider;
            }
        }

        // The head is taken with the same ". Body:" split used by FormatUserFacingError, so both
        // methods agree on the provider name.
        var message = failure.Message ?? string.Empty;
        var bodyIdx = message.IndexOf(". Body:", StringComparison.Ordinal);
        var head = bodyIdx > 0 ? message.Substring(0, bodyIdx) : message;
        return ExtractProviderName(head);
    }

    private static string? ExtractProviderName(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        // Captures a single leading token of at least two characters that starts with a letter and
        // is followed by one of the failure phrases. For "Acme streaming call failed (HTTP 429"
        // the result is "Acme".
        var m = Regex.Match(prefix, @"^([A-Za-z][A-Za-z0-9_.@-]+)\s+(?:streaming\s+call\s+failed|API\s+call\s+failed|call\s+failed|request\s+failed)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Estimates the serialized size of a request.
    /// </summary>
    internal static int EstimateRequestSize(ChatToolUseRequest request)
    {
        var size = request.SystemPrompt?.Length ?? 0;
        foreach (var tool in request.Tools)
        {
            size += tool.Name.Length;
            size += tool.Description?.Length ?? 0;
            size += tool.InputSchema?.ToJsonString()?.Length ?? 0;
        }

        foreach (var message in request.Messages)
        {
            foreach (var part in message.Parts)
            {
                // Tool inputs and reasoning items are serialized on each call to measure them.
                // Part kinds not listed here add 0.
                size += part switch
                {
                    TextPart text => text.Text.Length,
                    ToolUsePart toolUse => toolUse.Name.Length + (toolUse.Input?.ToJsonString()?.Length ?? 0),
                    ToolResultPart toolResult => toolResult.Content.Length,
                    ReasoningPart reasoning => reasoning.Text.Length,
                    ResponsesReasoningPart responsesReasoning => responsesReasoning.Item.ToJsonString().Length,
                    ResponsesCompactionPart compaction => compaction.Items.ToJsonString().Length,
                    _ => 0
                };
            }
        }

        return size;
    }

    /// <summary>
    /// Greps the exception ladder for context-window-overflow signatures:
    /// typed failover categories, the shared error policy, and legacy
    /// provider messages such as "prompt is too long".
    /// </summary>
    internal static bool IsContextOverflow(Exception ex)
    {
        // Every exception in the chain is tested, and the first positive result returns.
        for (var probe = ex; probe is not null; probe = probe.InnerException)
        {
            if (probe is LlmFailoverException failover)
            {
                // For failover exceptions, a typed overflow on the primary, the fallback or any
                // recorded attempt counts. Only exceptions that are not failovers go to the shared
                // policy.
                if (failover.PrimaryCategory == LlmFailureCategory.ContextOverflow
                    || failover.FallbackCategory == LlmFailureCategory.ContextOverflow
                    || failover.Attempts.Any(attempt => attempt.Category == LlmFailureCategory.ContextOverflow))
                {
                    return true;
                }
            }
            else if (LlmErrorPolicy.Classify(probe) == LlmFailureCategory.ContextOverflow)
            {
                return true;
            }

            // The message text is checked for every probe, including failover exceptions whose
            // categories did not match.
            if (IsLegacyContextOverflowMessage(probe.Message))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLegacyContextOverflowMessage(string? message)
    {
        var m = message ?? string.Empty;
        if (m.Length == 0)
        {
            return false;
        }

        // All checks are case-insensitive substring tests. Rate-limit messages about tokens, and
        // "tokens per min", are treated as overflow as well.
        if (m.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("context_length_exceeded", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("context length", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("maximum context length", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("Request too large", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("tokens per min", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (m.Contains("rate_limit_exceeded", StringComparison.OrdinalIgnoreCase)
            && m.Contains("tokens", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This broad pair catches wording such as "exceeds the maximum number of tokens" that the
        // specific phrases above miss.
        if (m.Contains("tokens", StringComparison.OrdinalIgnoreCase)
            && m.Contains("maximum", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static PermissionConsentRequest? TryBuildPermissionRequest(AgentSession session, ToolDescriptor descriptor, object typedInput)
    {
        // The side effect is computed from the typed input, so the same tool can need consent for
        // one input and not for another.
        var sideEffect = descriptor.EffectiveSideEffect(typedInput);
        var permission = BuildPermissionForTool(descriptor, sideEffect);
        // A null permission means the tool needs no consent, so no request is built and null is
        // returned.
        if (permission is null)
        {
            return null;
        }

        // The request carries the one missing permission, identifies the tool by a "tool:" prefix
        // plus its ToolId, and is tied to the session's conversation.
        return new PermissionConsentRequest
        {
            SkillId = "tool:" + descriptor.ToolId,
            SkillName = ToolApprovalDisplayName(descriptor, sideEffect),
            FunctionName = BuildApprovalFunctionName(descriptor, typedInput),
            SessionId = session.ConversationId,
            MissingPermissions = [permission]
        };
    }
}
