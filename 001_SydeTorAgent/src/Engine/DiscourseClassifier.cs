/*
 * Decides how a user message should be routed using three text checks that make no model call.
 * GetForcedIntentCue looks for a leading "/do" or "/ask" command, with HasCommandToken doing the
 * exact token match, and returns one of the two label constants or null. LooksLikeQuestion tests
 * whether the message opens with a question or request phrase from a fixed list. FirstSentence
 * cuts out the opening sentence so that phrase check can run on just that part. All three return a
 * neutral result (false or null) for null, empty or whitespace input, and none of them keeps any
 * state between calls.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Engine;

/// <summary>
/// Classifies the KIND of conversation a user turn is having — a task to execute, a question to
/// answer, or conversation — and the bet is that the RIGHT API PROFILE for the turn depends
/// on this, not a hardcoded Task profile. These run as <em>fast lexical gates only</em>: a
/// deliberate cue short-circuits to no model call, and anything ambiguous deliberately returns no
/// cue so the caller's LLM classifier — fed an excerpt of the message — stays the full authority.
///
/// Two independent cue families:
/// <list type="bullet">
/// <item><description><see cref="GetForcedIntentCue"/> — an EXPLICIT <c>/ask</c> or <c>/do</c>
/// slash command forces the route outright (the DISCOURSE assertion arm: the user named the
/// register directly, no inference needed).</description></item>
/// <item><description><see cref="LooksLikeQuestion"/> — an UNFORCED interrogative shape,
/// evidence-only today (shadow observability). A "working hypothesis, pressure-test
/// continuously with real exchanges": the tell has to survive real traffic before it's trusted to
/// change a route. See <c>docs/conversational-journeys.md</c>'s observability section for the
/// measured rates this posture was tuned against.</description></item>
/// </list>
/// </summary>
public static partial class DiscourseClassifier
{
    /// <summary>
    /// Recognized interrogative openers — the whole self-contained question form "verify's verb-set
    /// doesn't cover" (<c>docs/conversational-journeys.md</c>'s A1 section). Anchored at the very
    /// start of the message and invariant-cased so it matches
    /// <c>"WHY are"</c> as well as <c>"why are"</c>; anchoring plus a trailing word boundary
    /// (<c>\b</c>) keeps near-lookalikes (<c>"whyte"</c>, <c>"whopping"</c>) from matching.
    /// </summary>
    [GeneratedRegex(
        @"^(?:what|why|how|when|where|who|whom|whose|which|explain|describe|summari[sz]e|analy[sz]e|brainstorm|review|compare|list|identify|outline|cit(?:e|ing)|show\s+(?:me|us)|tell\s+me|does|do\s+you\s+think|should|(?:can|could|would|will)\s+you\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e|list|identify|outline|review|compare|show))\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex QuestionStartedByRegex();

    /// <summary>Leading interrogative opener — see <see cref="QuestionStartedByRegex"/>.</summary>
    public static bool LooksLikeQuestion(string? message)
    {
        // The pattern's ^ matches only at index 0 because Multiline is not set, so leading
        // whitespace blocks a match: "  why not" returns false. Passing the message through
        // FirstSentence first removes that whitespace, since it trims its result.
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Alternatives are tried in order and can backtrack, and the trailing \b must hold. For
        // "whom", "who" matches first, \b fails against the "m", and "whom" is then tried and
        // matches. "doesn't", "shouldn't" and "listing" fail because a letter follows "does",
        // "should" or "list".
        return QuestionStartedByRegex().IsMatch(message);
    }

    /// <summary>
    /// A sentence boundary: a run of chars that ISN'T sentence punctuation, followed by an optional
    /// single sentence-ender. Zero-width-match-safe on any input (the quantified run can match the
    /// empty string — see the empty-input guard below), and case-insensitive via plain punctuation
    /// (no letters involved), so there's no <c>Regex.Escape</c>/language-invariance concern.
    /// </summary>
    [GeneratedRegex(@"^[^.?!\r\n]*[.?!]?", RegexOptions.CultureInvariant)]
    private static partial Regex FirstSentenceRegex();

    /// <summary>
    /// The FIRST sentence of <paramref name="message"/> (trimmed), or <see langword="null"/> if the
    /// message is empty/whitespace. Splits on the first <c>.?!</c> or newline; an unpunctuated
    /// first chunk is returned whole.
    /// </summary>
    /// <remarks>
    /// Exists because a second-person journey question like "Can you please tell me what the
    /// discourse classifier looks like?" packs TWO <see cref="LooksLikeQuestion"/>s into one
    /// message: "Can you please tell…" (second-person) and "…what…looks like?" (first-person).
    /// Whole-message matching can't cleanly attribute which of the two matches are opening the
    /// user's thought at the moment of speaking, so callers apply
    /// <see cref="LooksLikeQuestion"/> to just the first sentence here. "Is X working?"-style ack
    /// appendices live in <em>subsequent</em> sentences and get ignored, same as the one-correct-
    /// sentence routing verification instinct this aligns with.
    /// </remarks>
    public static string? FirstSentence(string? message)
    {
        // The guard means FirstSentence returns null only for null or whitespace-only input. Any
        // other input gives a string.
        if (string.IsNullOrWhiteSpace(message)) return null;
        message = message.TrimStart();
        var input = message.AsSpan();
        // The pattern can match the empty string and is anchored with ^, so Match always succeeds
        // at index 0. For "Can you tell me? Is it up?" it matches "Can you tell me?" (16 chars).
        // For "hello world", which has no ender, it matches the whole string.
        var match = FirstSentenceRegex().Match(message);
        var length = match.Length;
        // Index is always 0 here, so end equals the match length. The slice below runs from the
        // start of the message up to and including the sentence-ender.
        var end = match.Index + length;
        // Leading whitespace, including newlines, is trimmed first, so a zero-length match does not
        // occur; the whole message would be returned then.
        return length == 0 ? input.ToString() : input[match.Index..end].Trim().ToString();
    }

    /// <summary>
    /// Recognized forced-intent labels, the only values <see cref="GetForcedIntentCue"/> returns.
    /// Kept as plain string constants rather than an enum: the caller emits them directly into
    /// the activation evidence (<c>route.source</c>'s <c>intent=…</c> token, an established
    /// convention) and callers that already know the word ("task"/"question") shouldn't need an
    /// enum-to-string translation layer.
    /// </summary>
    public const string ForcedTask = "task";

    /// <inheritdoc cref="ForcedTask"/>
    public const string ForcedQuestion = "question";

    /// <summary>
    /// An explicit slash-command force: <c>/do</c> → <see cref="ForcedTask"/>, <c>/ask</c> →
    /// <see cref="ForcedQuestion"/>, <see langword="null"/> otherwise. The caller's LLM
    /// classifier should NOT be consulted on a non-null result — that's the whole point of
    /// <c>/ask</c>: the user named the route.
    /// </summary>
    /// <remarks>
    /// Only the exact <c>/do</c> and <c>/ask</c> tokens, case-insensitive, at the very start of
    /// the message (after ordinary leading whitespace) — not <c>/doing</c>, not <c>/ask-peer</c>,
    /// not a command buried mid-message. The same shape <see cref="AgentLoop"/>'s
    /// <c>ExtractRouterInjection</c> already honors for <c>/exec</c>/<c>/chat</c>, extended with
    /// this pair that <see cref="IntentRouter"/> already converts to task/conversation downstream.
    /// </remarks>
    public static string? GetForcedIntentCue(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        // TrimStart strips every kind of leading whitespace, including newlines, so "\n  /ask why"
        // still counts as a command at the start.
        var trimmed = message.TrimStart();
        // The two checks can never both succeed, because the first character after the slash
        // differs ('d' or 'a'). Their order therefore doesn't change any result.
        if (HasCommandToken(trimmed, "do")) return ForcedTask;
        if (HasCommandToken(trimmed, "ask")) return ForcedQuestion;
        return null;
    }

    /// <summary>
    /// True when <paramref name="text"/> starts with exactly <c>/{token}</c> (case-insensitive) and
    /// the next character isn't a word character (letter/digit/underscore) or a hyphen — so
    /// <c>/do</c> and <c>/ask</c> match but <c>/doing</c>/<c>/ask-peer</c>/<c>/asking</c> don't.
    /// </summary>
    private static bool HasCommandToken(string text, string token)
    {
        // The message must hold at least the slash and the whole token: "/do" needs 3 chars, so
        // "/d" fails here. This check also keeps span[0] and the slice on the next lines within
        // bounds.
        if (text.Length < token.Length + 1) return false;
        var span = text.AsSpan();
        if (span[0] != '/') return false;
        // The characters right after the slash are compared to the token ignoring case, so "/DO"
        // and "/Ask" match.
        if (!span[1..(1 + token.Length)].Equals(token, StringComparison.OrdinalIgnoreCase)) return false;
        return text.Length <= token.Length + 1 || !char.IsLetterOrDigit(text[token.Length + 1]) && text[token.Length + 1] != '_' && text[token.Length + 1] != '-';
    }
}
