/*
 * Classifies a standing goal's text as a pure request for information, returning true only when
 * every clause that remains asks a question or asks for explanation. IsInformationRequest strips
 * up to three lead-in words or framing phrases and splits the text into independent clauses. It
 * skips leading background statements and passes each remaining clause to
 * IsSingleInformationClause. That method splits further on "and", "but", commas and dashes, treats
 * a question followed by a list of nouns as one question, and recurses on the pieces. All matching
 * uses source-generated, case-insensitive, culture-invariant regular expressions, and the class
 * holds no mutable state.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Continual;

public static partial class ContinualObjectiveRequestForm
{
    /// <summary>
    /// Caps how many lead-ins are stripped in a row, so "Ok, so, honestly, what..." loses at most
    /// three. The same cap applies again inside each clause.
    /// </summary>
    private const int MaxLeadIns = 3;

    public static bool IsInformationRequest(string objectiveText)
    {
        // Blank or null text is never an information request.
        if (string.IsNullOrWhiteSpace(objectiveText)) return false;
        var rest = objectiveText.Trim();
        // The loop body is empty: TrySkipLeadIn shortens rest by reference, and the loop stops at
        // the first failed strip or after MaxLeadIns strips.
        for (var i = 0; i < MaxLeadIns && TrySkipLeadIn(ref rest); i++) { }

        // Split drops the separators, and blank pieces are removed. Text made only of separators,
        // such as ";", therefore leaves an empty array.
        var parts = IndependentClauses().Split(rest).Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        // index counts the leading background sentences to skip. The loop stops one short of the
        // end, so the last clause is always checked: "We just got the report. What changed?" skips
        // the first sentence and tests only "What changed?".
        var index = 0;
        while (index < parts.Length - 1 && IsLeadingDeclarativeContextSentence(parts[index])) index++;
        // index < parts.Length is false only for an empty array, so text with no real clause
        // returns false.
        return index < parts.Length && parts.Skip(index).All(IsSingleInformationClause);
    }

    private static bool IsLeadingDeclarativeContextSentence(string text)
    {
        var trimmed = text.Trim();
        // A context sentence must end in a full stop, so questions and exclamations are never
        // skipped as background.
        if (!trimmed.EndsWith('.')) return false;
        var withoutPeriod = trimmed[..^1].Trim();
        // The text before the final period must be non-empty and must hold no other semicolon,
        // question mark or exclamation mark.
        if (withoutPeriod.Length == 0 || withoutPeriod.IndexOfAny([';', '?', '!']) >= 0) return false;
        return !DirectiveOrSecondPerson().IsMatch(withoutPeriod) &&
            DeclarativeBackgroundOpening().IsMatch(withoutPeriod);
    }

    private static bool IsSingleInformationClause(string text)
    {
        var current = text.Trim();
        // Lead-ins are stripped again because a later clause can carry its own, as in "...; also,
        // why did it fail?".
        for (var i = 0; i < MaxLeadIns && TrySkipLeadIn(ref current); i++) { }
        var parts = CoordinatedClauses().Split(current);
        if (parts.Length > 1)
        {
            // Folds a question over a list of bare words into one question: "What are the risks
            // and benefits?" splits into "What are the risks" and "benefits?", and the first piece
            // is rechecked as "What are the risks?". Equal piece counts show the pieces are joined
            // by " and " rather than by commas, dashes or "but".
            if (current.EndsWith('?') &&
                QuestionOpening().IsMatch(current) &&
                NominalListConjunction().Split(current).Length == parts.Length &&
                parts.Skip(1).All(part => SingleQuestionTerm().IsMatch(part.Trim())))
            {
                return IsSingleInformationClause(parts[0].TrimEnd() + '?');
            }
            if (QuestionOpening().IsMatch(current) &&
                NominalListConjunction().Split(current).Length == parts.Length &&
                parts.Skip(1).All(part => DeterminedQuestionTerm().IsMatch(part.Trim())))
            {
                return IsSingleInformationClause(parts[0]);
            }
            // Lists that mix information clauses with list items are checked piece by piece in
            // order.
            if (NominalListConjunction().Split(current).Length == parts.Length &&
                IsCoordinatedQuestionWithNominalList(parts, current.EndsWith('?'))) return true;
            // Otherwise every piece must be an information clause on its own, so "Explain the plan
            // and send it" fails on "send it".
            return parts.All(part => IsSingleInformationClause(
                current.EndsWith('?') && !part.TrimEnd().EndsWith('?') ? part.TrimEnd() + '?' : part));
        }
        // A single clause passes when it opens with a question word, an explain-style verb or a
        // polite request to tell, explain or show.
        if (InformationClause().IsMatch(current)) return true;
        // Otherwise only the first sentence is judged. It must be a yes/no question such as "Is
        // the build green?" and not a request for action like "Can you deploy it?", which
        // PoliteCommand catches.
        var first = FirstSentence().Match(current).Value;
        return first.EndsWith('?') && AuxiliaryQuestion().IsMatch(first) && !PoliteCommand().IsMatch(first);
    }

    private static bool IsCoordinatedQuestionWithNominalList(string[] parts, bool endsWithQuestionMark)
    {
        // Because question starts false, the first piece must be an information clause. Each later
        // information clause resets question and nominalList from its own wording.
        var sawInformation = false;
        var question = false;
        var nominalList = false;
        foreach (var value in parts)
        {
            var part = value.Trim();
            if (part.Length == 0) return false;
            if (InformationClause().IsMatch(part) && !PoliteCommand().IsMatch(part))
            {
                sawInformation = true;
                question = QuestionOpening().IsMatch(part);
                nominalList = EndsWithDeterminedNoun().IsMatch(part);
            }
            else if (question && DeterminedQuestionTerm().IsMatch(part))
            {
                // A determiner-noun item such as "the owner" is accepted only after a question,
                // and it leaves the list open for bare words.
                nominalList = true;
            }
            else if (question && SingleQuestionTerm().IsMatch(part) &&
                (endsWithQuestionMark || nominalList) && !SingleWordImperative().IsMatch(part))
            {
                // A bare word is accepted after a question when the whole text ends in '?' or the
                // word follows a determiner-noun item, unless it is a one-word command ("What
                // failed and retry" is rejected). Accepting it closes the list, so two bare words
                // in a row fail when there is no final '?'.
                nominalList = false;
            }
            else return false;
        }
        // sawInformation is false only for an empty parts array, because a first piece that is not
        // an information clause has already returned false.
        return sawInformation;
    }

    private static bool TrySkipLeadIn(ref string clause)
    {
        // Discourse markers are tried first and removed one word per call, e.g. "Please, " and
        // then "so ".
        var match = DiscourseMarker().Match(clause);
        if (!match.Success)
        {
            match = FramingPhrase().Match(clause);
            // A framing phrase is an -ly word, or a preposition followed by up to seven words,
            // ended by a comma, colon, semicolon or dash, e.g. "Regarding the launch: ". A phrase
            // whose preposition takes an -ing word is left in place.
            if (!match.Success || HasGerundComplement(match.Groups["phrase"].Value)) return false;
        }
        // Nothing is stripped when the match is empty or would consume the whole clause, so a
        // clause is never reduced to an empty string.
        if (match.Length == 0 || match.Length >= clause.Length) return false;
        clause = clause[match.Length..];
        return true;
    }

    private static bool HasGerundComplement(string phrase)
    {
        // A null separator array splits on any whitespace.
        var words = phrase.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index + 1 < words.Length; index++)
        {
            // "about testing" counts as a gerund complement; "in ring" does not, because "ring"
            // has only four letters.
            if (Prepositions.Contains(words[index]) &&
                words[index + 1].Length > 4 &&
                words[index + 1].EndsWith("ing", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Single-word forms of the prepositions that open FramingPhrase, where "according", "based"
    /// and "out" stand for its two-word forms. Lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> Prepositions = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "according", "across", "among", "around", "at", "based", "between", "beyond",
        "by", "concerning", "considering", "during", "for", "from", "given", "in", "including",
        "into", "of", "on", "out", "over", "per", "regarding", "through", "throughout", "to",
        "under", "via", "with", "within", "without"
    };

    [GeneratedRegex(@"^(?:please|kindly|so|ok|okay|well|now|also|and|but|hey|hi|hello|just|actually|anyway)\b[\s,:;!.—–-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex DiscourseMarker();
    [GeneratedRegex(@"^(?<phrase>(?!(?:apply|reapply|reply|supply|resupply|comply|rely|multiply|imply|ally|rally|tally|fly|bully|sully|dally|belly|jelly|ply)\b)\p{L}{2,}ly|(?:about|according\s+to|across|among|around|at|based\s+on|between|beyond|by|concerning|considering|during|for|from|given|in|including|into|on|out\s+of|over|per|regarding|through|throughout|to|under|via|with|within|without)\b(?:\s+[\p{L}\p{N}'’-]+){0,7})\s*(?:[,:;—–]|\s-(?=\s))\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex FramingPhrase();
    [GeneratedRegex(@"^(?:what|why|how|when|where|who|whom|whose|which|explain|describe|summari[sz]e|analy[sz]e|brainstorm|review|compare|list|identify|outline|cit(?:e|ing)|show\s+(?:me|us)|tell\s+me|does|do\s+you\s+think|should|(?:can|could|would|will)\s+you\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e|list|identify|outline|review|compare|show))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex InformationClause();
    /// <summary>
    /// Takes the text up to the first sentence mark or line break, plus that mark when there is
    /// one.
    /// </summary>
    [GeneratedRegex(@"^[^.?!\r\n]*[.?!]?", RegexOptions.CultureInvariant)] private static partial Regex FirstSentence();
    [GeneratedRegex(@"^(?:(?:is|are|was|were|do|does|did|has|have|had|could|should|would|must)(?:n['’]t)?|am|can|can['’]t|will|won['’]t|may|might|shall)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex AuxiliaryQuestion();
    [GeneratedRegex(@"^(?:can|can['’]t|could|couldn['’]t|would|wouldn['’]t|will|won['’]t|shall)\s+(?:you|we)\b(?!\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e|list|identify|outline|review|compare|show)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex PoliteCommand();
    /// <summary>
    /// Splits between independent clauses at these points: after '.', '!' or '?' when whitespace
    /// and a letter follow, at semicolons and line breaks, at ", and" or ", but", at "then" or
    /// "and then", and at a bare "and" or "but" that introduces a new request such as "and could you".
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+(?=\p{L})|;\s*|[\r\n]+|,\s*(?:and|but)\s+|(?:,?\s+)(?:and\s+then|then)\s+|\s+(?:and|but)\s+(?=(?:please|kindly|(?:can|could|would|will|shall)\s+(?:you|we))\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex IndependentClauses();
    [GeneratedRegex(@"\s+(?:and|but)\s+|,\s*|\s+[—–]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex CoordinatedClauses();
    [GeneratedRegex(@"^(?:what|why|how|when|where|who|whom|whose|which|is|are|was|were|do|does|did|has|have|had|could|should|would|must|am|can|will|may|might|shall)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex QuestionOpening();
    [GeneratedRegex(@"^\p{L}+\??$", RegexOptions.CultureInvariant)] private static partial Regex SingleQuestionTerm();
    [GeneratedRegex(@"^(?:my|your|his|her|its|our|their|this|that|these|those|a|an|the)\s+\p{L}+(?:\s+so(?:\s+that)?\s+I\s+(?:can|could|may|might)\s+[^.!?;]+)?[?!.]?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex DeterminedQuestionTerm();
    [GeneratedRegex(@"\s+and\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex NominalListConjunction();
    [GeneratedRegex(@"(?:^|\s)(?:my|your|his|her|its|our|their|this|that|these|those|a|an|the)\s+\p{L}+\??$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex EndsWithDeterminedNoun();
    [GeneratedRegex(@"^(?:stop|continue|proceed|wait|retry|reply|send|delete|remove|erase|clear|purge|archive|submit|publish|post|run|execute|fix|repair|apply|cancel|close|upload|download|email|mail|draft|write|edit|update|save|create|open|check|verify|test|build|deploy|install|sync|refresh|restart|quit|exit|act|do)\??$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex SingleWordImperative();
    [GeneratedRegex(@"\b(?:you|your|yours|yourself|you['’](?:re|ve|ll|d)|please|kindly|assistant|lanverel|let['’]s|need|needs|want|wants|must|should|ought|have\s+to|has\s+to|had\s+to|make\s+sure|be\s+sure|ensure|remember|don['’]t|do\s+not|never)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex DirectiveOrSecondPerson();
    /// <summary>
    /// Accepts three openings: a pronoun with a state or reporting verb, a contracted pronoun
    /// followed by a word, or a determiner phrase or capitalised name of up to four words followed
    /// by such a verb. The name branch is case-sensitive despite IgnoreCase.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:I|we|he|she|they|it|this|that|there)\s+(?:am|is|are|was|were|has|have|had|just\s+(?:got|received|sent|signed|filed|found)|got|received|sent|signed|filed|found|saw|heard|attached|included|pasted)\b|(?:I['’]m|we['’]re|he['’]s|she['’]s|they['’]re|it['’]s|that['’]s|there['’]s|I['’]ve|we['’]ve|they['’]ve)\s+\p{L}|(?:(?:the|our|my|his|her|their|this|that|these|those|a|an)\s+(?:\p{L}[\p{L}\p{N}'’-]*\s+){1,4}|(?-i:\p{Lu}[\p{L}'’-]+(?:\s+\p{Lu}[\p{L}'’-]+){0,3})\s+)(?:is|are|was|were|has|have|had|just\s+(?:got|received|sent|signed|filed)|got|received|sent|signed|filed)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex DeclarativeBackgroundOpening();
}
