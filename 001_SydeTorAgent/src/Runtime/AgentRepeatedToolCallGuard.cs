/*
 * Decides, before a tool call runs, whether to let it through or hand back a redirect message in
 * its place, judging only from the messages of the current turn. InspectWithLimitAsync first
 * normalizes the call's JSON arguments. It then runs three checks in a fixed order: identical
 * successful read-only calls, identical side-effecting calls that keep returning empty success,
 * and failing retries counted both by identical arguments and by identical error text. Each
 * counter walks the turn, pairing tool-use parts with their results by id, and handles this
 * guard's own redirect results apart from real tool output, recognizing them by the marker phrases
 * they contain. No state is kept between calls; every decision is recomputed from the transcript.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Interrupts a model that keeps calling the same tool with identical arguments without making
/// progress. Three shapes are redirected: a read-only call repeated while nothing changed, a
/// side-effecting command that keeps succeeding with empty output, and a call that keeps failing
/// (with the same arguments, or with the same error).
///
/// <para>
/// The redirect is a <see cref="ToolGuardDecision.Redirect"/>: nothing executes, and the result the
/// model receives is the redirect text itself.
/// </para>
/// </summary>
public sealed class AgentRepeatedToolCallGuard : IToolInvocationGuard
{
    /// <summary>
    /// Nullable so the guard works without configuration; Value is read on each inspection rather
    /// than captured at construction.
    /// </summary>
    private readonly IOptions<RepeatedToolCallOptions>? options;

    /// <summary>
    /// A null argument makes InspectAsync fall back to a repeat limit of three.
    /// </summary>
    public AgentRepeatedToolCallGuard(IOptions<RepeatedToolCallOptions>? options = null) => this.options = options;

    /// <summary>Guards identical failing retries and identical successful read-only observations.</summary>
    public bool InspectsReadOnlyCalls => true;

    /// <summary>Phrase inlined into the redirect for identical failing retries.</summary>
    public const string BlockMarker = "repeated identical call";

    /// <summary>
    /// Prefix of a redirect issued after retries or an earlier redirect made no progress.
    /// </summary>
    public const string RecoveryMarker = "tool recovery exhausted";

    /// <summary>Phrase inlined into the redirect for a repeated identical read-only call.</summary>
    public const string ReadOnlyRepeatMarker = "redundant read-only call";

    /// <summary>True when <paramref name="result"/> is this guard's repeat-call redirect.</summary>
    public static bool IsRecoveryBlock(string? result)
        => result?.Contains(BlockMarker, StringComparison.OrdinalIgnoreCase) == true
           || result?.Contains(RecoveryMarker, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Counts a result as a failure when the runner flagged it, or when its JSON body is
    /// error-shaped per LooksLikeError, so errors reported only as text still feed the failure
    /// counters.
    /// </summary>
    public static bool IsFailureResult(bool isError, string? content) => isError || LooksLikeError(content);

    /// <summary>True when <paramref name="result"/> is this guard's read-only repeat redirect.</summary>
    private static bool IsReadOnlyRepeatRedirect(string? result)
        => result?.Contains(ReadOnlyRepeatMarker, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>True when <paramref name="result"/> is ANY repeat-kind redirect this guard emits (the repeat-call marker OR the read-only repeat marker).</summary>
    private static bool IsGuardRedirect(string? result)
        => IsRecoveryBlock(result) || IsReadOnlyRepeatRedirect(result);

    /// <summary>
    /// Uses the configured RepeatedCallLimit, or three when no options were given; every check runs
    /// synchronously over the transcript, so the returned task is always already complete.
    /// </summary>
    public Task<ToolGuardDecision> InspectAsync(ToolInvocationRequest request, CancellationToken ct = default)
        => InspectWithLimitAsync(
            request,
            options?.Value.RepeatedCallLimit ?? 3);

    /// <summary>
    /// Runs the guard with an explicitly supplied repeat limit, never lower than two. Callers that
    /// want the configured <see cref="RepeatedToolCallOptions"/> limit use <see cref="InspectAsync"/>.
    /// </summary>
    public Task<ToolGuardDecision> InspectWithLimitAsync(ToolInvocationRequest request, int configuredLimit)
    {
        // Clamped so that a configured 0 cannot redirect a call with no history and a configured 1
        // cannot redirect after a single prior result; for example, a configured 1 becomes 2.
        int limit = Math.Max(
            2,
            configuredLimit);

        var transcript = request.Transcript;
        // Without history nothing can repeat, so a call with an empty or missing transcript always
        // passes.
        if (transcript is null || transcript.Count == 0)
        {
            return Task.FromResult(ToolGuardDecision.Allow());
        }

        JsonNode? currentRaw;
        string current;
        try
        {
            // RawInput is preferred so the comparison uses the arguments as the model sent them;
            // otherwise the typed Input is serialized with Canonical's web defaults, which write
            // property names in camel case.
            currentRaw = request.RawInput ?? JsonSerializer.SerializeToNode(request.Input, Canonical);
            // This normalized text is the equality key every counter compares against the
            // normalized input of earlier tool uses.
            current = Normalize(currentRaw);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException)
        {
            // Arguments that cannot be turned into JSON cannot be compared, so the guard lets the
            // call through rather than blocking it.
            return Task.FromResult(ToolGuardDecision.Allow());
        }

        // The read-only check runs first, so for a guarded read it can redirect even when neither
        // failure counter would.
        if (ShouldGuardRepeatedReadOnlySuccess(request))
        {
            // Because limit is never below two, this is always two: a read is redirected on its
            // third identical call, after two successful results, whatever the configured limit.
            int readOnlyLimit = Math.Min(2, limit);
            int repeatedReadOnly = CountIdenticalReadOnlySuccesses(transcript, request.ToolId, current, out int priorReadOnlyRedirects, request.ReadOnlyToolIds, currentRaw);
            if (repeatedReadOnly >= readOnlyLimit)
            {
                // A read that was already redirected once and is requested again gets the stronger
                // recovery message. That text also contains ReadOnlyRepeatMarker, so later
                // inspections keep counting it as a prior redirect.
                if (priorReadOnlyRedirects > 0)
                {
                    return Task.FromResult(ToolGuardDecision.Redirect(
                        $"{RecoveryMarker}: {request.ToolId} was already redirected as a {ReadOnlyRepeatMarker} after returning identical results {repeatedReadOnly} times with no changes since then. " +
                        "Use the result you already have, call a different tool, or provide your answer."));
                }

                return Task.FromResult(ToolGuardDecision.Redirect(
                    $"This is a {ReadOnlyRepeatMarker}: you already ran {request.ToolId} with these exact arguments {repeatedReadOnly} times earlier in this turn and received the result above; " +
                    "no changes were made since then. Use the result you already have, call a different tool, or provide your answer."));
            }
        }

        // Read-only and execution-metadata calls skip the empty-output check; every other
        // side-effect value goes through it.
        switch (request.EffectiveSideEffect)
        {
            case ToolSideEffect.ReadOnly:
            case ToolSideEffect.ExecutionMetadata:
                break;
            default:
                int emptyRepeats = CountEmptySuccesses(transcript, request.ToolId, current);
                // Uses the full limit, not the read-only cap: with limit 3, the fourth identical
                // call after three empty successes in a row is redirected.
                if (emptyRepeats >= limit)
                {
                    return Task.FromResult(ToolGuardDecision.Redirect(
                        $"{RecoveryMarker}: this identical command already returned success without output {limit} times. " +
                        "Inspect the actual files or owning service result before repeating it. " +
                        "A successful exit code does not prove the goal is complete. Use a different verification step or approach; do not repeat a completed or uncertain effect."));
                }
                break;
        }

        // Identical-argument failures are checked before same-error failures, so when both trip,
        // the more specific block-marker message wins.
        int repeated = CountIdenticalFailures(transcript, request.ToolId, current);
        if (repeated < limit)
        {
            // Reached only while identical-argument failures stay below the limit; it catches
            // retries that vary their arguments but keep getting the same error.
            int consecutiveErrors = CountRepeatedError(transcript, request.ToolId);
            if (consecutiveErrors < limit)
            {
                // Neither detector has tripped.
                return Task.FromResult(ToolGuardDecision.Allow());
            }

            return Task.FromResult(ToolGuardDecision.Redirect(
                $"{RecoveryMarker}: {request.ToolId} returned the same failure {consecutiveErrors} times despite retries. " +
                "Stop guessing arguments. Inspect the tool contract or use a different tool to make progress. Do not repeat an external action whose outcome is uncertain. If no workaround succeeds, explain the blocker; the harness can hand off to another lane."));
        }

        // The text carries BlockMarker, so IsRecoveryBlock and IsGuardRedirect recognize it, and
        // the counters do not treat it as a tool failure on later inspections.
        return Task.FromResult(ToolGuardDecision.Redirect(
            $"This is a {BlockMarker}: {request.ToolId} has already run {repeated} times with exactly these arguments and failed every time. " +
            "Running it again will fail the same way. Read the earlier error, change the approach (different arguments, a different tool, or inspect the state first), or explain the blocker to the user."));
    }

    /// <summary>
    /// Public lookup into the polling set, matched case-insensitively. Tools in that set are never
    /// subject to the read-only repeat check.
    /// </summary>
    public static bool IsPollingOrLiveObservationTool(string toolId)
        => PollingOrLiveObservationToolIds.Contains(toolId);

    /// <summary>
    /// Read-only calls are guarded against identical repeats, except for mutating tools and for
    /// polling and live-observation tools, which return current state by design.
    /// </summary>
    private static bool ShouldGuardRepeatedReadOnlySuccess(ToolInvocationRequest request)
        => request.EffectiveSideEffect is ToolSideEffect.ReadOnly or ToolSideEffect.ExecutionMetadata
           && !MutatingToolIds.Contains(request.ToolId)
           && !PollingOrLiveObservationToolIds.Contains(request.ToolId);

    /// <summary>
    /// A history tool that cannot have changed what the guarded read observes: a known pure read,
    /// a declared read-only tool, or the guarded tool itself.
    /// </summary>
    private static bool IsPureReadOnlyHistoryTool(
        string historyToolId,
        string guardedToolId,
        IReadOnlySet<string>? readOnlyToolIds)
    {
        // The guarded tool always counts as pure here, so its own earlier results never reset its
        // streak. The declared set is consulted only when it is non-null, because && binds tighter
        // than ||.
        return PureReadOnlyToolIds.Contains(historyToolId)
            || readOnlyToolIds is not null && readOnlyToolIds.Contains(historyToolId)
            || historyToolId.Equals(guardedToolId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts successful results of the same read-only call in the current turn, including
    /// result-sized variants of it (see <see cref="IsRedundantReadOnlyVariant"/>), and reports how
    /// many earlier read-only repeat redirects the same call received. A result of a tool that is not
    /// a pure read resets both counts.
    /// </summary>
    public static int CountIdenticalReadOnlySuccesses(
        IReadOnlyList<ChatMessage> transcript,
        string toolId,
        string inputJson,
        out int priorRedirects,
        IReadOnlySet<string>? readOnlyToolIds = null,
        JsonNode? currentRawInput = null)
    {
        // All counting is limited to the current turn, so an identical read made before the user's
        // latest message never triggers a redirect.
        var currentTurn = CurrentTurn(transcript);

        // Tool uses of the latest assistant message that still await results: a redirect given to a
        // sibling call of that same batch is not an earlier redirect.
        HashSet<string>? pendingBatchIds = null;
        // Only the latest assistant message is examined: the loop breaks at the first one found
        // from the end, whether or not it contains tool uses.
        for (int messageIndex = currentTurn.Count - 1; messageIndex >= 0; messageIndex--)
        {
            ChatMessage message = currentTurn[messageIndex];
            if (message.Role != ChatRole.Assistant)
            {
                continue;
            }

            HashSet<string>? ids = null;
            foreach (ChatContentPart part in message.Parts)
            {
                if (part is ToolUsePart toolUse)
                {
                    (ids ??= new(StringComparer.Ordinal)).Add(toolUse.Id);
                }
            }

            if (ids is not null && ids.Count > 0)
            {
                int answered = 0;
                for (int laterIndex = messageIndex + 1; laterIndex < currentTurn.Count; laterIndex++)
                {
                    foreach (ChatContentPart part in currentTurn[laterIndex].Parts)
                    {
                        if (part is ToolResultPart toolResult && ids.Contains(toolResult.ToolUseId))
                        {
                            answered++;
                        }
                    }
                }

                // If any tool use of that message still lacks a result, every id of the message
                // counts as in flight. For example, three parallel reads with one answered leave
                // all three ids pending, the answered one included.
                if (answered < ids.Count)
                {
                    pendingBatchIds = ids;
                }
            }
            break;
        }

        // Maps each tool-use id to its part; results are paired by id, so a result whose use did
        // not appear earlier in the turn is ignored.
        var toolUses = new Dictionary<string, ToolUsePart>(StringComparer.Ordinal);
        int count = 0;
        priorRedirects = 0;
        foreach (var message in currentTurn)
        {
            foreach (var part in message.Parts)
            {
                if (part is ToolUsePart u) toolUses[u.Id] = u;

                if (part is not ToolResultPart r || !toolUses.TryGetValue(r.ToolUseId, out var use)) continue;

                bool sameTool = use.Name.Equals(toolId, StringComparison.OrdinalIgnoreCase);
                // The prior input is normalized too, so differences in key order or null-valued
                // properties do not defeat the match.
                bool sameInput = sameTool && Normalize(use.Input) == inputJson;
                // A redirect result neither adds to nor resets the success count; it only feeds
                // priorRedirects.
                if (IsGuardRedirect(r.Content))
                {
                    // Count only read-only redirects of this same call (or a result-sized variant of it).
                    if (sameTool
                        && IsReadOnlyRepeatRedirect(r.Content)
                        && pendingBatchIds?.Contains(r.ToolUseId) != true
                        && (sameInput || MatchesWithoutSizingKeys(currentRawInput, use.Input, out _, out _)))
                    {
                        // The redirect of a sizing variant counts here whether or not that variant
                        // could have returned more, since only MatchesWithoutSizingKeys is
                        // applied.
                        priorRedirects++;
                    }
                }
                else if (!IsPureReadOnlyHistoryTool(use.Name, toolId, readOnlyToolIds))
                {
                    // A tool outside the pure-read set can mutate, so earlier observations are stale.
                    count = 0;
                    // For example, read, read, edit, read leaves the count at one, because only
                    // the last read comes after the edit.
                    priorRedirects = 0;
                }
                else if (sameTool && !IsFailureResult(r.IsError, r.Content))
                {
                    // Failed results of the same tool neither count nor reset the streak, and
                    // results of other pure reads are passed over.
                    if (sameInput || IsRedundantReadOnlyVariant(currentRawInput, use.Input, r.Content))
                    {
                        count++;
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// True when the current call differs from a prior successful read only in its result-sizing
    /// keys and repeating it cannot return anything new: the prior result was complete, or every
    /// current sizing key is no larger than its prior counterpart.
    /// </summary>
    private static bool IsRedundantReadOnlyVariant(
        JsonNode? currentRawInput, JsonNode? priorRawInput, string? priorResultContent)
    {
        // Non-object inputs, and inputs that differ in anything besides sizing keys, are never
        // variants.
        if (!MatchesWithoutSizingKeys(currentRawInput, priorRawInput,
                out var currentObj, out var priorObj)) return false;

        // For example, prior {path:a, limit:100} and current {path:a, limit:50} are redundant
        // because 50 ≤ 100. A current limit of 200 is redundant only if the prior result reported
        // no further data.
        return IsCompleteReadOnlyResult(priorResultContent)
            || AllCurrentSizingLessOrEqualPrior(currentObj, priorObj);
    }

    /// <summary>
    /// True when both inputs are JSON objects, at least one of them carries a result-sizing key,
    /// and they are identical once the sizing keys are dropped.
    /// </summary>
    private static bool MatchesWithoutSizingKeys(
        JsonNode? currentRawInput,
        JsonNode? priorRawInput,
        [NotNullWhen(true)] out JsonObject? currentObj,
        [NotNullWhen(true)] out JsonObject? priorObj)
    {
        currentObj = currentRawInput as JsonObject;
        priorObj = priorRawInput as JsonObject;
        if (currentObj is null || priorObj is null) return false;

        // With no sizing key on either side, a match would be plain equality, which sameInput
        // already covers, so such pairs are left to that test.
        bool hasSizingKey = currentObj.Any(kv => ResponseSizingKeys.Contains(kv.Key))
            || priorObj.Any(kv => ResponseSizingKeys.Contains(kv.Key));
        if (!hasSizingKey) return false;

        // Dropping the sizing keys makes {q:x, take:5} equal to {q:x, take:20}, and also {q:x}
        // equal to {q:x, take:20}.
        return NormalizeWithoutSizingKeys(currentObj) == NormalizeWithoutSizingKeys(priorObj);
    }

    /// <summary>
    /// <see cref="Normalize"/> for an object, leaving out its result-sizing keys.
    /// </summary>
    private static string NormalizeWithoutSizingKeys(JsonObject obj)
    {
        var sorted = new JsonObject();
        foreach (var kv in obj.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Null-valued properties are dropped as in Normalize, so both encodings agree apart
            // from the sizing keys. Each kept value is normalized and reparsed because a JsonNode
            // can belong to only one parent.
            if (kv.Value is not null && !ResponseSizingKeys.Contains(kv.Key))
            {
                sorted[kv.Key] = JsonNode.Parse(Normalize(kv.Value));
            }
        }
        return sorted.ToJsonString(Canonical);
    }

    /// <summary>
    /// True when the result is a JSON object that names no nonempty continuation cursor and does
    /// not report <c>hasMore: true</c>.
    /// </summary>
    private static bool IsCompleteReadOnlyResult(string? content)
    {
        // Only text beginning with '{' is parsed; prose, arrays and blank results cannot prove
        // completeness and count as incomplete.
        if (string.IsNullOrWhiteSpace(content) || content.TrimStart().StartsWith('{') is false) return false;

        try
        {
            var root = JsonNode.Parse(content) as JsonObject;
            if (root is null) return false;

            foreach (var (key, node) in root)
            {
                if (ContinuationCursorKeys.Contains(key))
                {
                    // A cursor present-but-EMPTY carries no continued content.
                    if (node is null) continue;
                    // A cursor holding a non-blank string, a number or any other value means more
                    // data exists. For example, nextOffset: 40 makes the result incomplete, while
                    // nextCursor: "" does not.
                    if (node is JsonValue value
                        && value.TryGetValue<string>(out string? text)
                        && string.IsNullOrWhiteSpace(text)) continue;
                    return false;
                }
                // Only the boolean true ends completeness; a string "true" or a number under
                // hasMore is ignored.
                if (key.Equals("hasMore", StringComparison.OrdinalIgnoreCase)
                    && node is JsonValue hasMoreValue
                    && hasMoreValue.TryGetValue<bool>(out bool hasMore)
                    && hasMore) return false;
            }
            // Reached when no key signalled continuation, which includes an empty object.
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON cannot prove completeness, so it yields false rather than propagating
            // the exception.
            return false;
        }
    }

    /// <summary>
    /// True when every sizing key of the current call resolves to a number that is no larger than
    /// the same key of the prior call. A key missing on the prior side proves nothing, and at least
    /// one key must be proven.
    /// </summary>
    private static bool AllCurrentSizingLessOrEqualPrior(JsonObject currentObj, JsonObject priorObj)
    {
        // proven stays false when the current call has no non-null sizing key, so a call that
        // merely omits a limit the prior one had is not judged redundant by this test.
        bool proven = false;
        foreach (var (key, node) in currentObj)
        {
            if (!ResponseSizingKeys.Contains(key) || node is null) continue;
            // A non-numeric sizing value, such as the string "10", cannot be compared and rejects
            // the whole variant.
            if (!TryGetNumericSizing(node, out double current)) return false;

            JsonNode? priorNode = null;
            foreach (var (k, v) in priorObj)
            {
                // Looked up case-insensitively to match ResponseSizingKeys, so take and Take pair
                // up; the first matching key in the prior object wins.
                if (k.Equals(key, StringComparison.OrdinalIgnoreCase)) { priorNode = v; break; }
            }

            // For example, current take 10 against prior take 10 and limit 5 is proven. Current
            // take 10 and limit 8 against prior limit 5 fails on limit.
            if (priorNode is null || !TryGetNumericSizing(priorNode, out double prior) || current > prior)
            {
                return false;
            }
            proven = true;
        }
        return proven;
    }

    private static bool TryGetNumericSizing(JsonNode node, out double value)
    {
        if (node is JsonValue valueNode)
        {
            // double is tried first, then long and int, so an integer held in either width still
            // converts; objects, arrays and strings report false with a value of zero.
            if (valueNode.TryGetValue<double>(out value)) return true;
            if (valueNode.TryGetValue<long>(out long asLong)) { value = asLong; return true; }
            if (valueNode.TryGetValue<int>(out int asInt)) { value = asInt; return true; }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Counts consecutive successful results of the same tool with the same arguments whose output
    /// is empty: an <c>exitCode</c> of 0 and blank <c>stdout</c> and <c>stderr</c>. Any other tool
    /// result resets the count.
    /// </summary>
    private static int CountEmptySuccesses(
        IReadOnlyList<SydeTor.Abstractions.LlmRouting.ChatMessage> transcript, string toolId, string inputJson)
    {
        // The streak runs across all paired results in the turn, not just this tool's, so any
        // other result ends it.
        var currentTurn = CurrentTurn(transcript);
        var toolUses = new Dictionary<string, ToolUsePart>(StringComparer.Ordinal);
        int count = 0;
        foreach (var message in currentTurn)
        {
            foreach (var part in message.Parts)
            {
                if (part is ToolUsePart use)
                {
                    toolUses[use.Id] = use;
                }

                if (part is not ToolResultPart result || !toolUses.TryGetValue(result.ToolUseId, out var priorUse))
                {
                    continue;
                }

                // The guard's own outputs are not tool outputs and must not satisfy or
                // break a retry streak.
                if (IsGuardRedirect(result.Content))
                {
                    continue;
                }

                bool emptyObservation = false;
                if (!result.IsError
                    && priorUse.Name.Equals(toolId, StringComparison.OrdinalIgnoreCase)
                    && Normalize(priorUse.Input) == inputJson)
                {
                    try
                    {
                        // A null body makes Parse throw ArgumentNullException, an
                        // ArgumentException, which the filter below absorbs, leaving the result
                        // counted as not empty.
                        if (JsonNode.Parse(result.Content!) is JsonObject root)
                        {
                            // The dictionary makes field lookup case-insensitive; keys that differ
                            // only in case make ToDictionary throw ArgumentException, which is
                            // caught and leaves the result not empty.
                            var fields = root.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                            // All three fields must be present with the right types. For example,
                            // {exitCode:0, stdout:"", stderr:" "} is empty output, while
                            // {exitCode:0} without stdout is not.
                            emptyObservation = fields.TryGetValue("exitCode", out var exitCodeNode)
                                && exitCodeNode is JsonValue exitCodeValue
                                && exitCodeValue.TryGetValue<int>(out int exitCode)
                                && exitCode == 0
                                && fields.TryGetValue("stdout", out var stdoutNode)
                                && stdoutNode is JsonValue stdoutValue
                                && stdoutValue.TryGetValue<string>(out string? stdout)
                                && string.IsNullOrWhiteSpace(stdout)
                                && fields.TryGetValue("stderr", out var stderrNode)
                                && stderrNode is JsonValue stderrValue
                                && stderrValue.TryGetValue<string>(out string? stderr)
                                && string.IsNullOrWhiteSpace(stderr);
                        }
                    }
                    catch (Exception exception) when (exception is JsonException or ArgumentException)
                    {
                    }
                }

                // For example, empty, empty, then a read of another file, then empty again gives
                // one, because every non-redirect result either extends or restarts the streak.
                count = emptyObservation ? count + 1 : 0;
            }
        }
        return count;
    }

    /// <summary>
    /// Counts FAILING calls of the same tool with byte-identical arguments since the last
    /// successful tool result in the current turn.
    /// </summary>
    public static int CountIdenticalFailures(IReadOnlyList<SydeTor.Abstractions.LlmRouting.ChatMessage> transcript, string toolId, string inputJson)
    {
        // Reassigning the parameter limits the walk to the current turn.
        transcript = CurrentTurn(transcript);
        var toolUses = new Dictionary<string, SydeTor.Abstractions.LlmRouting.ToolUsePart>(StringComparer.Ordinal);
        int count = 0;
        foreach (var message in transcript)
        {
            foreach (var part in message.Parts)
            {
                if (part is SydeTor.Abstractions.LlmRouting.ToolUsePart use)
                {
                    toolUses[use.Id] = use;
                }

                if (part is not SydeTor.Abstractions.LlmRouting.ToolResultPart result || !toolUses.TryGetValue(result.ToolUseId, out var priorUse))
                {
                    continue;
                }

                // The guard's own redirect outputs are not tool failures.
                if (IsGuardRedirect(result.Content))
                {
                    continue;
                }

                // A success from any tool, not only this one, resets the count, so a successful
                // step in between starts the tally over.
                if (!IsFailureResult(result.IsError, result.Content))
                {
                    count = 0;
                    continue;
                }

                // Failures of other tools or with other arguments leave the count unchanged;
                // arguments are compared after Normalize, so key order does not matter.
                if (priorUse.Name.Equals(toolId, StringComparison.OrdinalIgnoreCase)
                    && Normalize(priorUse.Input) == inputJson)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Counts how often the SAME failure was reported, regardless of which arguments were used. This
    /// is the signal the identical-call threshold misses when a model varies an argument on every
    /// retry but gets the same error back: each retry is unique, yet the agent is still going
    /// nowhere. Failures are attributed to the tool named by their <c>tool_use</c> id, so an
    /// unrelated tool's error never matches. An intervening success resets the run.
    /// </summary>
    public static int CountRepeatedError(IReadOnlyList<SydeTor.Abstractions.LlmRouting.ChatMessage> transcript, string toolId)
    {
        // Only the tool name is kept per use id, since arguments play no part in this count.
        var toolUses = new Dictionary<string, string>(StringComparer.Ordinal);
        string? last = null;
        int count = 0;
        foreach (var message in CurrentTurn(transcript))
        {
            foreach (var part in message.Parts)
            {
                if (part is ToolUsePart use)
                {
                    toolUses[use.Id] = use.Name;
                }

                if (part is not ToolResultPart result || !toolUses.TryGetValue(result.ToolUseId, out var name))
                {
                    continue;
                }

                // The guard's own outputs are never part of the run.
                if (IsGuardRedirect(result.Content))
                {
                    continue;
                }

                // This is the same test as IsFailureResult: any successful result in the turn
                // clears both the run length and the remembered error.
                if (!result.IsError && !LooksLikeError(result.Content))
                {
                    count = 0;
                    last = null;
                    continue;
                }

                // Another tool's failure is skipped without a reset, so it neither joins nor
                // breaks this tool's run.
                if (!name.Equals(toolId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string identity = FailureIdentity(result.Content);
                // For example, errors "not found", "not found", "timeout" give counts of 1, 2,
                // then 1; the run grows only while the identity stays the same.
                count = identity == last ? count + 1 : 1;
                last = identity;
            }
        }
        return count;
    }

    /// <summary>
    /// The equality key of a failure for <see cref="CountRepeatedError"/>: the trimmed top-level
    /// <c>error</c> text when the content is a JSON object carrying one, otherwise the trimmed content.
    /// </summary>
    private static string FailureIdentity(string? content)
    {
        try
        {
            // Null content is parsed as empty text, which throws JsonException and falls through
            // to return an empty string.
            if (JsonNode.Parse(content ?? "") is JsonObject root)
            {
                foreach (var (key, node) in root)
                {
                    // For example, {error:" File missing ", path:a} yields "File missing", so two
                    // failures with the same error text but different other fields match.
                    if (key.Equals("error", StringComparison.OrdinalIgnoreCase)
                        && node is JsonValue value
                        && value.TryGetValue<string>(out string? text)
                        && !string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
        }
        catch (JsonException)
        {
        }
        // Non-JSON text, non-object JSON, or an object without a non-blank string error is keyed
        // by its whole trimmed content.
        return (content ?? "").Trim();
    }

    /// <summary>
    /// The CURRENT turn: everything from the last user message that carries text which is neither
    /// blank nor engine-authored. The whole transcript when there is no such message.
    /// </summary>
    private static IReadOnlyList<ChatMessage> CurrentTurn(IReadOnlyList<ChatMessage> transcript)
    {
        // A user message qualifies only if at least one text part is non-blank and not
        // engine-authored. A user message with no text parts, such as one carrying only tool
        // results, passes the All test vacuously and never starts a turn.
        for (int i = transcript.Count - 1; i >= 0; i--)
        {
            if (transcript[i].Role == ChatRole.User
                && !(transcript[i].Parts.OfType<TextPart>()
                    .All(part => string.IsNullOrWhiteSpace(part.Text)
                              || EngineAuthoredNotice.IsEngineAuthored(part.Text))))
            {
                // The slice includes that user message and is copied into an array.
                return transcript.Skip(i).ToArray();
            }
        }

        // Without a qualifying user message, the whole transcript counts as one turn.
        return transcript;
    }

    /// <summary>
    /// Detects tool failures that are reported as text (or error-shaped JSON) rather than via the
    /// error flag — the <c>{"error":"..."}</c> convention most builtins still use. Without this the
    /// guard could only count failures the runner happened to flag, and the loop it exists to stop is
    /// precisely one whose results the model reads as prose.
    ///
    /// <para>
    /// Content is only considered when it parses as a JSON object, and only an object whose top-level
    /// <c>error</c>/<c>succeeded</c>/<c>success</c>/<c>ok</c>/<c>exitCode</c> field is unambiguously a
    /// failure. Plain success payloads — notably <c>shell.exec</c>'s <c>{"done":false,"exitCode":0,...}</c>
    /// shape, which carries no failure indicator — are never misread as failing.
    /// </para>
    /// </summary>
    private static bool LooksLikeError(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return false;
        }

        try
        {
            // Arrays, strings and other non-object JSON are never error-shaped.
            if (JsonNode.Parse(content) is not JsonObject root)
            {
                return false;
            }

            foreach (var (key, node) in root)
            {
                // Only scalar top-level values are judged, so an error field holding an object or
                // an array is skipped.
                if (node is not JsonValue value)
                {
                    continue;
                }

                // Only a boolean false marks a failure: {ok:false} fails, while {ok:"false"} does
                // not.
                if ((key.Equals("succeeded", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("success", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    && value.TryGetValue<bool>(out bool flagged) && !flagged)
                {
                    return true;
                }

                // exitCode must read as an int: {exitCode:1} fails, while {exitCode:0} and a
                // string "1" do not.
                if (key.Equals("exitCode", StringComparison.OrdinalIgnoreCase)
                    && value.TryGetValue<int>(out int exitCode) && exitCode != 0)
                {
                    return true;
                }

                // A non-empty "error" field names a failure. An empty one is explicit acknowledgment
                // that nothing went wrong, which is the opposite signal.
                if (key.Equals("error", StringComparison.OrdinalIgnoreCase)
                    && value.TryGetValue<string>(out string? message)
                    && !string.IsNullOrWhiteSpace(message))
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON content is judged by the is_error flag alone.
        }

        return false;
    }

    /// <summary>
    /// Re-serializes a JSON node with every object's keys sorted (ordinal) and null-valued properties
    /// dropped, so two inputs that differ only in property order compare equal. Array order is
    /// significant and preserved.
    /// </summary>
    internal static string Normalize(JsonNode? node)
    {
        // A null node encodes as the literal null, so two calls with no input compare equal.
        if (node is null)
        {
            return "null";
        }

        if (node is JsonObject obj)
        {
            var sorted = new JsonObject();
            // Keys are ordered by ordinal comparison, so "B" sorts before "a". Each child is
            // normalized and reparsed because a JsonNode cannot be attached to two parents.
            foreach (var kv in obj.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // For example, {b:1, a:null, c:[2,null]} encodes as {"b":1,"c":[2,null]}: the null
                // property is dropped, but the null array item stays so positions are kept.
                if (kv.Value is not null)
                {
                    sorted[kv.Key] = JsonNode.Parse(Normalize(kv.Value));
                }
            }
            return sorted.ToJsonString(Canonical);
        }

        if (node is JsonArray arr)
        {
            var normalized = new JsonArray();
            foreach (var item in arr)
            {
                normalized.Add(item is null ? null : JsonNode.Parse(Normalize(item)));
            }
            return normalized.ToJsonString(Canonical);
        }

        // Strings, numbers and booleans are written as they are, with Canonical's escaping.
        return node.ToJsonString(Canonical);
    }

    /// <summary>
    /// Tools that write or execute; an identical repeat of one of these is never treated as a
    /// redundant read.
    /// </summary>
    private static readonly HashSet<string> MutatingToolIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "fs.write_file",
        "code.edit_file",
        "notebook.edit",
        "Edit",
        "Write",
        "MultiEdit",
        "NotebookEdit",
        "write_file",
        "replace",
        "write_to_file",
        "replace_file_content",
        "multi_replace_file_content",
        "sed_file",
        "edit_file",
        "create_file",
        "apply_patch",
        "str_replace",
        "search_replace",
        "delete_file",
        "remove_file",
        "git.commit",
        "shell.exec",
        "Bash",
        "PowerShell",
        "run_shell_command",
        "run_command",
        "run_terminal_cmd",
        "shell",
        "execute_command"
    };

    /// <summary>
    /// Tools whose calls carry no side effect that could invalidate an earlier observation, so they
    /// do not break a read-only repeat streak.
    /// </summary>
    private static readonly HashSet<string> PureReadOnlyToolIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "fs.read_file",
        "fs.list_files",
        "fs.read_json",
        "code.glob",
        "code.grep",
        "notebook.read",
        "history.search",
        "skills.read",
        "context.search",
        "git.status",
        "git.diff",
        "git.log",
        "credentials.list",
        "catalog.search_tools",
        "models.inspect",
        "memory.search",
        "memory.read",
        "repo_memory.search",
        "repo_memory.read",
        "plan.read",
        "Read",
        "Glob",
        "Grep",
        "LS",
        "context.build-pack",
        "messages.search",
        "messages.get",
        "contacts.search",
        "calendar.list",
        "matters.list",
        "matters.get",
        "notes.search",
        "model-scout.status",
        "model-scout.explain-routing",
        "schedules.list",
        "workers.runs",
        "work.read-history",
        "tools.search"
    };

    /// <summary>
    /// Waiting and live-observation tools: they return current state by design, so an identical
    /// repeat is a legitimate watch rather than a redundant read.
    /// </summary>
    private static readonly HashSet<string> PollingOrLiveObservationToolIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "agents.wait",
        "agents.status",
        "agents.list",
        "shell.background.output",
        "shell.background.list",
        "browser.observe",
        "computer.observe",
        "computer.windows",
        "desktop.inspect",
        "desktop.list_windows",
        "preview.observe",
        "peers.wait",
        "peers.inbox",
        "peers.screen",
        "peers.transfer_status",
        "goal_email.status",
        "message_watch.wait",
        "wait_for_message"
    };

    /// <summary>
    /// Result-sizing keys: two calls that differ only in these keys ask for more or less of the SAME
    /// state rather than for different state.
    /// </summary>
    private static readonly HashSet<string> ResponseSizingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "maxTokens", "pageCharacters", "pageSize", "take", "limit", "maxResults"
    };

    /// <summary>
    /// Keys that mean "there is more of this result": a nonempty cursor value means the read is
    /// incomplete. An EMPTY cursor value carries nothing and is permitted.
    /// </summary>
    private static readonly HashSet<string> ContinuationCursorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "nextCursor", "nextStart", "nextSkip", "nextOffset", "nextPageToken"
    };

    /// <summary>
    /// Web defaults without indentation, shared by serialization of typed input and by every
    /// normalized encoding, so all compared strings are written the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
