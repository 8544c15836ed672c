namespace SydeTor.Agent.Cognition;

using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions;
using SydeTor.Agent.Prompt;
using SydeTor.LlmRouting;

/// <summary>
/// <see cref="IIntentClassifier"/> that asks the LLM (through <see cref="LlmJsonCall{TResponse}"/>)
/// to tell us whether a user message follows cognition's most reasoning-heavy standard
/// host <see cref="UserTurn"/> scaffolding contract. This replaces the narrow
/// "missing <see cref="BrowserEscalationTurn"/> scaffold" escape signal:
/// any high-cost reason to query before <c>answer(...)</c>
/// — research, design, file or memory lookup,
/// structured artifact authoring, multi-component synthesis, multi-step analysis,
/// or other external evidence — lets <see cref="DemandControlServices"/>
/// centrally pick a stronger-capability start model
/// and expand every local tier-down admission until cognition answers or exceeds that cap.
/// Greetings, smalltalk, conversational replies,
/// and small focused block-local requests stay local under the default conservative path,
/// which is the failure mode we are defending against — silently betting on a weak model for
/// reasoning uphill of its capability.
/// </summary>
/// <remarks>
/// <para>
/// The prompt is grounded in the EFFECTIVE host <see cref="UserTurn"/> shape.
/// The reasoning-heavy standard host turn, which the classifier recognizes as a frontier signal,
/// is the contract "look up external facts, then call come-back before the terminal".
/// Anything described as passing that contract by shape — even
/// without the literal "calling come-back before answering" suffix — counts;
/// anything that looks like direct answer questions,
/// continuation of an already in-progress cognition coding turn,
/// casual chat, or pure-local refactor stays conservative.
/// </para>
/// <para>
/// Failure modes are deliberately conservative:
/// Missing classifier, transport failure, parse failure, or
/// missing/unknown classification label all degrade to <c>MayUp=false</c>
/// (local strain behaviour). The classifier never weakens an already-recorded
/// demand — its callers OR the returned flag with the existing demand decision.
/// </para>
/// </remarks>
public sealed partial class LlmIntentClassifier : IIntentClassifier
{
    /// <summary>
    /// Anchored at the start and closed by \b, so only a leading question or explain word counts.
    /// "Could you please explain X" matches; "Whatever X" and "Can you fix X" do not.
    /// </summary>
    [GeneratedRegex(
        @"^(?:what|why|how|when|where|who|whom|whose|which|explain|describe|summari[sz]e|analy[sz]e|brainstorm|review|compare|tell\s+me|does|do\s+you\s+think|should|(?:can|could|would|will)\s+you\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AuthoredQuestionHeuristic();

    /// <summary>
    /// Looks for a literal "may_up": true/false pair in raw text. Case is ignored, so "MAY_UP":
    /// TRUE also matches, and the named group "value" carries the word.
    /// </summary>
    private static readonly Regex BooleanSignalPattern = new(
        @"""may_up""\s*:\s*(?<value>true|false)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Always succeeds, possibly with an empty match. It stops after the first '.', '?' or '!' or
    /// before the first line break. For "Why is the sky blue? And red?" the match is "Why is the
    /// sky blue?" (length 20).
    /// </summary>
    [GeneratedRegex(@"^[^.?!\r\n]*[.?!]?", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceBoundaryPattern();

    private readonly LlmJsonCall<LlmJsonClassificationResult> jsonCall;

    /// <summary>
    /// Builds the classifier around a model-called-answer hook.
    /// </summary>
    public LlmIntentClassifier(
        Func<AgentTurnModelCall, CancellationToken, Task<string>> modelCallAnswer,
        PromptTokenizerPolicy? tokenCounter = null,
        Func<Task<ForgedSectionProgram?>>? promptFormat = null,
        LlmCallId? classificationCallIdOverride = null,
        string? classificationJsonShadowContract = null)
    {
        ArgumentNullException.ThrowIfNull(modelCallAnswer);
        // The plain transport sends the prompt text as one user message. The raw hook is handed
        // over unchanged as the escalated transport.
        jsonCall = new LlmJsonCall<LlmJsonClassificationResult>(
            transport: WrapTransport(modelCallAnswer),
            tokenCounter: tokenCounter,
            promptFormat: promptFormat,
            classificationCallIdOverride: classificationCallIdOverride,
            classificationJsonShadowContract: classificationJsonShadowContract,
            escalatedTransport: modelCallAnswer);
    }

    /// <summary>
    /// Builds the classifier directly around an <see cref="ILlmJsonCall"/>.
    /// </summary>
    public LlmIntentClassifier(ILlmJsonCall call)
        => jsonCall = call is LlmJsonCall<LlmJsonClassificationResult> generic
            ? generic
            : throw new ArgumentException($"Classifier JSON call must be an LlmJsonCall<{nameof(LlmJsonClassificationResult)}>.", nameof(call));

    /// <inheritdoc />
    public async Task<IntentClassification> ClassifyAsync(string userText, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userText);

        // Length and every later check use the trimmed text, so "  hi  " counts as 2 characters.
        var trimmed = userText.Trim();

        // Empty or trivially short messages are not frontier triggers — there is no work to plan.
        if (trimmed.Length is 0 || trimmed.Length < 5)
        {
            return new IntentClassification(MayUp: false, Reason: "trivial user text (empty or shorter than 5 chars)");
        }

        // A single-sentence chat question such as "tell me about red," is not reasoning-heavy
        // merely because it contains the word "about". Local answer() with no URL/path/code/
        // artifact/multi-source signal is safe cognition's standard host uTool loop supplies
        // UserTurn / ASSISTANT think(...) / answer(...), which keeps the cheap local-SLM route.
        if (IsAuthoredQuestionWithoutToolNeed(trimmed))
        {
            // No model call is made on this path, so these turns cost only the regex and substring
            // checks.
            return new IntentClassification(
                MayUp: false,
                Reason: "locally answerable authored chat question with no tool, artifact, fresh-data, or source need");
        }

        string rendered;
        try
        {
            var prompt = await jsonCall
                .RenderAsync(BuildPromptText(trimmed), cancellationToken)
                .ConfigureAwait(true);
            // The rendered prompt parts are joined with no separator before the call.
            rendered = string.Concat(prompt);
        }
        catch (OperationCanceledException)
        {
            // Host shutdown / per-call deadline expiry: propagate so the caller's existing
            // ShutdownOperation wrapping fires instead of converting to MayUp=false.
            throw;
        }
        catch
        {
            // Rendering and transport have separate try blocks so each failure reports its own
            // Reason. Every exception except cancellation lands here.
            return new IntentClassification(MayUp: false, Reason: "prompt render error — local strain fallback");
        }

        LlmCallResult envelope;
        try
        {
            envelope = await jsonCall.CallAsync(rendered, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new IntentClassification(MayUp: false, Reason: "classifier transport error — local strain fallback");
        }

        // A null Classification means the reply could not be parsed. The parser then retries the
        // authored-question check on the trimmed user text, but MayUp stays false either way.
        return ParseParsedObject(envelope.Classification, trimmed);
    }

    /// <inheritdoc />
    public async Task<IntentClassification> ClassifyAfterTerminalAsync(
        UtoolTerminalCallSummary terminal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        // The post-terminal prompt is built from the terminal request payload and is not passed
        // through RenderAsync.
        var prompt = PostTerminalPromptRenderer.Render(
            PostTerminalPromptInstructions.IntentClassification,
            terminal.RequestPayloadJson);
        LlmCallResult envelope;
        try
        {
            envelope = await jsonCall.CallAsync(prompt, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new IntentClassification(MayUp: false, Reason: "post-terminal classifier fallback");
        }
        // Here the fallback text for the authored-question check is the terminal reasoning text,
        // not a user message.
        return ParseParsedObject(envelope.Classification, terminal.ReasoningText);
    }

    /// <inheritdoc />
    public IntentClassification ParseClassification(string rawModelOutput)
    {
        ArgumentNullException.ThrowIfNull(rawModelOutput);
        // The raw model output serves both as the JSON source and as the fallback text for the
        // authored-question check.
        return ParseParsedObject((LlmJsonClassificationResult?)DeterministicProbeMetadataJson.TryValidateAndSlice(rawModelOutput), rawModelOutput);
    }

    /// <inheritdoc />
    public async Task<BrowserEscalationIntent> ClassifyBrowserExecutionAsync(string userText, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userText);

        // The browser execution axis is intentionally orthogonal to the tiering classifier.
        // It can choose a browser worker / background target while the normal host still owns
        // whether cognition is local, browser-supervised, or escalated. Never fail the whole turn
        // if this classifier is unavailable or returns malformed optional metadata.
        try
        {
            var prompt = await jsonCall
                .RenderAsync(BuildBrowserPromptText(userText.Trim()), cancellationToken)
                .ConfigureAwait(true);
            var envelope = await jsonCall.CallAsync(string.Concat(prompt), cancellationToken).ConfigureAwait(true);
            // A missing Browser part of the envelope yields default, just like a failed call.
            return ParseBrowserParsedObject(envelope.Browser);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any non-cancellation failure yields default, so the turn goes on without browser
            // metadata.
            return default;
        }
    }

    private static Func<string, CancellationToken, Task<string>> WrapTransport(
        Func<AgentTurnModelCall, CancellationToken, Task<string>> modelCallAnswer)
        => (promptText, cancellationToken) => modelCallAnswer(BuildAgentTurnModelCallFromPromptText(promptText, cancellationToken), cancellationToken);

    /// <summary>
    /// $$""" makes single braces literal, so the JSON example reaches the model as written and only
    /// {{userMessage}} is interpolated.
    /// </summary>
    private static string BuildPromptText(string userMessage)
        => $$"""
            Decide whether this turn needs cognition's study escalation.
            Host turn style: one UserTurn; cognition ASSISTANT thinks and calls tools; host observes UserTurn; cognition ASSISTANT answer(...) ends the turn.
            may_up=true for high-cost reasons uphill of a small local model before answer(...): research/web/current facts, repo/file/shell/tool/API lookup or action, persistent memory lookup, artifact authoring, latest public pages/specs, multi-step reasoning or analysis, grounded explanation/review, multi-component synthesis, or source comparison where cost can matter.
            may_up=false for ordinary conversation, small local reasoning/refactor/debugging, explain/summarize already-provided text, trivial recency questions (today, latest, now) with no schedule/calendar/source/search context, pure transformations, or behaviors that local SLM/tools can handle.
            escalate_to_browser=true only when the user explicitly asks for a visible browser, a site login, anti-bot/captcha interaction, or an actually stuck public web page. Do not set escalate_to_browser merely because a task needs web research; that remains cognition's normal tool choice.
            after_terminal=true means the termination pipeline is scoring a COMPLETED run. Do not use Frontier timeout/failure/unclear labels as success. Use Frontier only when the host path needs stronger model/tool/reasoning capability to answer correctly; otherwise Normal or Aggregator when the result is already complete.
            The JSON object is the complete output. First byte "{"; last byte "}". No markdown/fences/prose. Do not emit UserTurn or ASSISTANT scaffolding text. Booleans are JSON true/false. Required keys: may_up, reason, escalate_to_browser. After termination evaluation also include: after_terminal=true, classification one of Frontier/Normal/Aggregator/None.
            {"may_up":false,"reason":"one concise reason","escalate_to_browser":false,"after_terminal":false,"classification":"None"}
            USER:
            {{userMessage}}
            """;

    /// <summary>
    /// Same raw-string rule: the one-line JSON template keeps its braces, and only {{userMessage}}
    /// is substituted.
    /// </summary>
    private static string BuildBrowserPromptText(string userMessage)
        => $$"""
            Decide whether this user request should start with a real Chromium browser worker / background target.

            Return one raw JSON object and nothing else:
            {"start_with_browser":true|false,"reason":"one concise reason","preferred_worker":"light|heavy|auto","background_pool":"agent|supervisor|escalated|auto"}

            Choose start_with_browser=true when cognition should plan visible browsing up front, does the visible browser work itself, and only then answers:
            - the user asks to research/scan/read/check a public URL, site, article, page, search result, docs page, public profile, or public checkout page and discuss what it contains
            - the user asks to inspect a visible public UI or take screenshots / browser evidence
            - the user gives an ordinary open web page that needs human-like reading before answering
            - the task is likely to need many visible browser turns or a full a11y/refusal-recovery loop

            Choose start_with_browser=false when the normal local command loop is enough:
            - the user wants a repo/file/test/data action or structured API/file/lookup where no visible web page is needed
            - the user asks a quick factual question but never needs to open/see a website
            - the request is only about constructing/checking a browser pool

            If the user explicitly says a visible browser is already/already open/use the visible browser/open the site, set start_with_browser=true and preferred_worker=light unless heavy UI/screenshot/download work is clearly needed.
            If the user asks for visual/UI/screenshot/download/refusal recovery, set preferred_worker=heavy. For normal reading/research, preferred_worker=light.
            Keep JSON short. No markdown, fences, commentary, or extra keys.

            USER:
            {{userMessage}}
            """;

    /// <summary>
    /// The request is a single user-role message with no separate system message, so all
    /// instructions travel inside the prompt text.
    /// </summary>
    private static AgentTurnModelCall BuildAgentTurnModelCallFromPromptText(string promptText, CancellationToken cancellationToken)
        => new(
            new LlmChatMessage[]
            {
                new()
                {
                    Role = "user",
                    Content = new PromptContent(promptText),
                },
            },
            cancellationToken);
    /// <summary>
    /// All of these must hold: a leading question word, one line, one sentence that ends at the
    /// text's end, at most 160 characters, and no tool-need substring. "What is a monad?" passes;
    /// "What is in README.md?" fails on ".md".
    /// </summary>
    private static bool IsAuthoredQuestionWithoutToolNeed(string text)
    {
        if (!AuthoredQuestionHeuristic().IsMatch(text))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        const int maxCheapSentenceCharacters = 160;
        if (text.Contains('\n', StringComparison.Ordinal))
        {
            return false;
        }

        var sentenceEnd = FirstSentenceEnd(text);
        // The two are equal only when the first terminator is the last character or there is none.
        // "Why is the sky blue? And red?" gives 20 against 29 and is rejected.
        if (sentenceEnd != text.Length)
        {
            return false;
        }

        return text.Length <= maxCheapSentenceCharacters && !HasToolNeedSignal(text);
    }

    /// <summary>
    /// These are plain substring tests with no word boundaries. "Why is 1/2 less than 1?" hits "/"
    /// and "Explain .NET generics" hits ".net", so both go to the model. " me a " needs spaces on
    /// both sides, so "write me a poem" matches.
    /// </summary>
    private static bool HasToolNeedSignal(string text)
    {
        return text.Contains(" me a ", StringComparison.OrdinalIgnoreCase)
            || text.Contains(" us a ", StringComparison.OrdinalIgnoreCase)
            || text.Contains("http://", StringComparison.OrdinalIgnoreCase)
            || text.Contains("https://", StringComparison.OrdinalIgnoreCase)
            || text.Contains("file://", StringComparison.OrdinalIgnoreCase)
            || text.Contains("www.", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".com", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".net", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".org", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".io", StringComparison.OrdinalIgnoreCase)
            || text.Contains("/", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\\", StringComparison.OrdinalIgnoreCase)
            || text.Contains("`", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".cs", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".ts", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".json", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".md", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".txt", StringComparison.OrdinalIgnoreCase)
            || text.Contains("__tool__call", StringComparison.OrdinalIgnoreCase);
    }

    private static int FirstSentenceEnd(string text)
    {
        var match = SentenceBoundaryPattern().Match(text);
        // The pattern always matches, so Length is the offset just past the first sentence end, or
        // the text length when there is no terminator.
        return match.Length;
    }

    /// <summary>
    /// Parses raw text as a legacy release JSON response. Missing JSON, missing/ambiguous
    /// boolean values, parse errors → <c>MayUp=false</c> with an explanatory <c>Reason</c>.
    /// Callers should not need to discriminate between error kinds: the fail-open strain
    /// behaviour is identical for every failure mode.
    /// </summary>
    public static IntentClassification ParseRawClassification(string rawModelOutput, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawModelOutput);

        var classification = tryValidateAndSlice(rawModelOutput, out var error);
        if (classification is null)
        {
            return new IntentClassification(MayUp: false, Reason: error);
        }

        // A missing may_up reads as false and a missing escalate_to_browser reads as false, so a
        // partial object still yields a local result.
        var may_up = classification.may_up ?? false;
        var reason = classification.reason ?? "no reason provided";
        var may_browse = classification.escalate_to_browser ?? false;
        // A true may_up forces Frontier whatever label came back.
        var turnClassification = ParseFrontierClassification(classification.classification, may_up);
        return new IntentClassification(may_up, reason, may_browse, turnClassification);
    }

    /// <summary>
    /// Parses the already-parsed JSON object envelope. When the envelope is
    /// unavailable (parse error), the caller-supplied <paramref name="userTextForFallback"/>
    /// triggers the text-level authored-question check as a fallback before giving up.
    /// </summary>
    private static IntentClassification ParseParsedObject(
        LlmJsonClassificationResult? classification,
        string userTextForFallback)
    {
        if (classification is null)
        {
            // Both branches return MayUp=false; only the Reason differs.
            return IsAuthoredQuestionWithoutToolNeed(userTextForFallback.Trim())
                ? new IntentClassification(MayUp: false, Reason: "authored question with no tool/artifact/browse intent classified as local-safe after parse fallback")
                : new IntentClassification(MayUp: false, Reason: "classifier parse failure — local strain fallback");
        }

        var may_up = classification.may_up;
        var reason = classification.reason;
        var may_browse = false;
        // An explicit JSON escalate_to_browser value wins. Otherwise may_browse stays false unless
        // the raw fallback returns a value.
        if (classification.escalate_to_browser.HasValue)
        {
            may_browse = classification.escalate_to_browser.Value;
        }
        else
        {
            var tryBrowseValue = tryParseBooleanFromRawPropertyName("escalate_to_browser", userTextForFallback);
            if (tryBrowseValue is not null)
            {
                may_browse = tryBrowseValue.Value;
            }
        }

        // A null may_up counts as false for both the label mapping and the result.
        var turnClassification = ParseFrontierClassification(classification.classification, may_up ?? false);
        return new IntentClassification(may_up ?? false, reason ?? "no reason", may_browse, turnClassification);
    }

    private static BrowserEscalationIntent ParseBrowserParsedObject(LlmJsonBrowserEscalationResult? browser)
    {
        if (browser is null)
        {
            return default;
        }

        // The default Reason follows start_with_browser, and unset routing fields fall back to
        // Auto.
        var start = browser.start_with_browser ?? false;
        return new BrowserEscalationIntent(
            StartWithBrowser: start,
            Reason: browser.reason ?? (start ? "classifier requested visible browser start" : "classifier did not request visible browser"),
            PreferredWorker: browser.preferred_worker ?? BrowserWorkerRoutingField.Auto,
            BackgroundPool: browser.background_pool ?? BrowserPoolRoutingField.Auto);
    }

    /// <returns>the output of parsing the JSON</returns>
    private static LlmJsonClassificationResult? tryValidateAndSlice(string? rawModelOutput, out string error)
    {
        // On success the error text is empty; callers read it only when the result is null.
        if (DeterministicProbeMetadataJson.TryValidateAndSlice(rawModelOutput) is LlmJsonClassificationResult directMetadata)
        {
            error = "";
            return directMetadata;
        }

        error = "input json was invalid or the ";
        return null;
    }

    /// <summary>
    /// Scans the raw model output for <c>"may_up": true|false</c> when JSON deserialization
    /// fails. The JSON-mode prompt template should make this path unnecessary, but a transport
    /// anomaly (code fence, extra prose) can still force it. Returns <c>null</c> if no boolean
    /// value can be located unambiguously — callers should fail to <c>false</c> in that case.
    /// </summary>
    private static bool? tryParseBooleanFromRawPropertyName(string propertyName, string? userTextForFallback)
    {
        if (string.IsNullOrEmpty(propertyName))
        {
            return null;
        }

        var match = BooleanSignalPattern.Match(string.Empty);
        if (!match.Success
            || !bool.TryParse(match.Groups["value"].Value, out var value))
        {
            var authoredQuestion = userTextForFallback ?? "";
            // Fallback: if the raw text does not contain an explicit `may_up` contract, the
            // caller's is_authored_question_hueristic can still classify a checked-in prompt
            // fixture. Without that we still return false (local strain path).
            if (propertyName.Equals("may_up", StringComparison.Ordinal) && IsAuthoredQuestionWithoutToolNeed(authoredQuestion))
            {
                return false;
            }

            return null;
        }
        return value;
    }

    /// <summary>
    /// Parses a raw text line into a <see cref="Frontier"/> truthful label.
    /// </summary>
    private static FrontierTurnClassification ParseFrontierClassification(string? label, bool mayUp)
    {
        // mayUp short-circuits the label: {"may_up":true,"classification":"Normal"} still yields
        // Frontier.
        if (mayUp)
        {
            return FrontierTurnClassification.Frontier;
        }

        var normalized = NormalizeRawClassificationLabel(label);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return FrontierTurnClassification.None;
        }

        // Matching happens after normalization, so "\"Normal\"" becomes "normal" and maps to
        // Normal. Any unlisted label maps to None.
        return normalized switch
        {
            "frontier" or "fronttier" or "fronttear" or "elevated" or "bigmodel" or "untruthful" => FrontierTurnClassification.Frontier,
            "normal" => FrontierTurnClassification.Normal,
            "aggregator" or "excellent" => FrontierTurnClassification.Aggregator,
            _ => FrontierTurnClassification.None,
        };
    }

    /// <summary>
    /// Normalises a fitur classification to lower-case ASCII without punctuation.
    /// </summary>
    private static string NormalizeRawClassificationLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return string.Empty;
        }

        // Only leading and trailing quotes and whitespace are removed before lower-casing. Inner
        // characters stay, so "Frontier." stays "frontier." and maps to None.
        return label.Trim().Trim('"', '\'', ' ', '\t', '\r', '\n').ToLowerInvariant();
    }
}
