namespace SydeTor.Agent.Continual;

using System.Text.RegularExpressions;

/// <summary>
/// Classifies an unambiguous information-only objective.
/// </summary>
/// <remarks>
/// <para>The default is deliberately mutable. A clause visibly combining a
/// question with an action is not information-only.</para>
/// </remarks>
public static partial class ContinualObjectiveRequestForm
{
    /// <summary>
    /// Up to three lead-ins are stripped, e.g. "Hey, please, so what ...".
    /// </summary>
    private const int MaxLeadIns = 3;

    /// <summary>
    /// Returns true only when every clause has overwhelming question form.
    /// </summary>
    public static bool IsInformationRequest(string? objectiveText)
    {
        // Blank text is treated as asking for changes.
        if (string.IsNullOrWhiteSpace(objectiveText)) return false;
        var rest = objectiveText.Trim();
        for (var i = 0; i < MaxLeadIns && TrySkipLeadIn(ref rest); i++) { }
        // Splits at sentence ends followed by whitespace and a letter, at semicolons and newlines, at ", and", ",
        // but", "then" and "and then", and at " and " or " but " before please, kindly or
        // can/could/would/will/shall you/we. Empty pieces are dropped, and if none remain the
        // result is false.
        var independent = IndependentClauses().Split(rest)
            .Where(static clause => !string.IsNullOrWhiteSpace(clause))
            .ToArray();
        return independent.Length != 0
            && independent.All(IsSingleInformationClause);
    }

    private static bool IsSingleInformationClause(string text)
    {
        var rest = text.Trim();
        // The same bounded preamble may be spoken before each independent
        // question, as in "Again, can you check ...?". It conveys politeness or
        // addressing intent and adds no action: a following comma cannot make a
        // single request mutable merely because its tone is spread over clauses.
        for (var i = 0; i < MaxLeadIns && TrySkipLeadIn(ref rest); i++) { }
        // Splits on " and ", " but ", every comma and spaced dashes.
        var coordinatedClauses = CoordinatedClauses().Split(rest);
        if (coordinatedClauses.Length > 1)
        {
            // A compound question may carry one object/addressee label over
            // coordinated short question terms: "What is A and B?". This remains
            // zero-write only for that bounded surface shape; independent action
            // clauses such as "tell me A and do B" stay mutable.

            // A shared question frame may lose its marker only for bare nominal
            // terms: "Which is A and B?" and "What is A and latest?". It means
            // the same as choosing a listed object and remains read-only. Spoken
            // action clauses such as "tell me A and run B" remain mutable.
            if (rest.EndsWith('?') && QuestionOpening().IsMatch(rest)
                && NominalListConjunction().Split(rest).Length == coordinatedClauses.Length
                && coordinatedClauses.Skip(1).All(part => SingleQuestionTerm().IsMatch(part.Trim())))
            {
                // Equal split counts need as many " and " joins as breaks. The '?' sat on the last
                // term, so it is restored on the first part: "What is A and B?" is checked as
                // "What is A?". That part holds no breaks, so the recursion stops there.
                return IsSingleInformationClause(coordinatedClauses[0].TrimEnd() + "?");
            }

            // A single question may also carry another determined object
            // reference through its coordinating conjunction: "what is A,
            // partner and latest?". This is constrained to nominal references;
            // any second verb, object, path, run target, or explanatory clause
            // (for example "done?" or "so I can run it") remains mutable.
            if (QuestionOpening().IsMatch(rest)
                && NominalListConjunction().Split(rest).Length == coordinatedClauses.Length
                && coordinatedClauses.Skip(1).All(part => DeterminedQuestionTerm().IsMatch(part.Trim())))
            {
                // The first part is checked as it stands, without an added '?'.
                return IsSingleInformationClause(coordinatedClauses[0]);
            }

            // Otherwise every coordinated part must be a question on its own, e.g. "what is A and
            // why B".
            return coordinatedClauses.All(part => IsSingleInformationClause(
                rest.EndsWith('?') && !part.TrimEnd().EndsWith('?') ? part.TrimEnd() + '?' : part));
        }
        // A match at the start is enough, with or without a '?'.
        if (InformationClause().IsMatch(rest)) return true;
        var first = FirstSentence().Match(rest).Value;
        // Yes/no form: the first sentence must end in '?' and start with an auxiliary. "Is the
        // build green?" passes. "Can you run the tests?" fails as a polite command, while "Can you
        // explain X?" passes.
        return first.EndsWith('?') && AuxiliaryQuestion().IsMatch(first) && !PoliteCommand().IsMatch(first);
    }

    /// <summary>
    /// Strips one discourse marker or, failing that, one framing phrase ended by a comma, colon,
    /// semicolon or spaced dash. "Honestly, what is X?" becomes "what is X?".
    /// </summary>
    private static bool TrySkipLeadIn(ref string clause)
    {
        var match = DiscourseMarker().Match(clause);
        if (!match.Success)
        {
            match = FramingPhrase().Match(clause);
            // A prepositional phrase may delimit a complete instruction
            // ("based on my code, please run tests"). When its object is a
            // gerund ("for checking ...") it describes work rather than framing,
            // so the clause is left intact.
            if (!match.Success || HasGerundComplement(match.Groups["phrase"].Value)) return false;
        }
        // A lead-in that would consume the whole clause is kept, so "please" alone is not reduced
        // to nothing.
        if (match.Length == 0 || match.Length >= clause.Length) return false;
        clause = clause[match.Length..];
        return true;
    }

    private static bool HasGerundComplement(string phrase)
    {
        // A word of more than four letters ending in "ing", right after a listed preposition,
        // counts as a gerund, e.g. "for checking". "of" is listed, so "based on results of
        // testing" also counts.
        var words = phrase.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i + 1 < words.Length; i++)
        {
            if (Prepositions.Contains(words[i]) &&
                words[i + 1].Length > 4 &&
                words[i + 1].EndsWith("ing", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs a word boundary and eats trailing spaces and punctuation, dashes included, so "so
    /// what" becomes "what".
    /// </summary>
    [GeneratedRegex(@"^(?:please|kindly|so|ok|okay|well|now|also|and|but|hey|hi|hello|just|actually|anyway)\b[\s,:;!.—–-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DiscourseMarker();

    /// <summary>
    /// Matches either a word of four or more letters ending in "ly", excluding the listed verbs so
    /// that "Apply, ..." stays, or a listed preposition plus up to seven tokens. A hyphen ends the
    /// phrase only with spaces on both sides.
    /// </summary>
    [GeneratedRegex(
        @"^(?<phrase>(?!(?:apply|reapply|reply|supply|resupply|comply|rely|multiply|imply|ally|rally|tally|fly|bully|sully|dally|belly|jelly|ply)\b)\p{L}{2,}ly|(?:about|according\s+to|across|among|around|at|based\s+on|between|beyond|by|concerning|considering|during|for|from|given|in|including|into|on|out\s+of|over|per|regarding|through|throughout|to|under|via|with|within|without)\b(?:\s+[\p{L}\p{N}'’-]+){0,7})\s*(?:[,:;—–]|\s-(?=\s))\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FramingPhrase();

    [GeneratedRegex(@"^(?:what|why|how|when|where|who|whom|whose|which|explain|describe|summari[sz]e|analy[sz]e|brainstorm|review|compare|tell\s+me|does|do\s+you\s+think|should|(?:can|could|would|will)\s+you\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InformationClause();

    /// <summary>
    /// Runs up to and including the first '.', '?' or '!', and stops at a line break.
    /// </summary>
    [GeneratedRegex(@"^[^.?!\r\n]*[.?!]?", RegexOptions.CultureInvariant)]
    private static partial Regex FirstSentence();

    [GeneratedRegex(@"^(?:(?:is|are|was|were|do|does|did|has|have|had|could|should|would|must)(?:n['’]t)?|am|can|can['’]t|will|won['’]t|may|might|shall)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AuxiliaryQuestion();

    /// <summary>
    /// The tell/explain/describe/summarize forms are excluded, so they still count as questions.
    /// </summary>
    [GeneratedRegex(@"^(?:can|can['’]t|could|couldn['’]t|would|wouldn['’]t|will|won['’]t|shall)\s+(?:you|we)\b(?!\s+(?:please\s+)?(?:tell|explain|describe|summari[sz]e)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PoliteCommand();

    [GeneratedRegex(@"(?<=[.!?])\s+(?=\p{L})|;\s*|[\r\n]+|,\s*(?:and|but)\s+|(?:,?\s+)(?:and\s+then|then)\s+|\s+(?:and|but)\s+(?=(?:please|kindly|(?:can|could|would|will|shall)\s+(?:you|we))\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IndependentClauses();

    [GeneratedRegex(@"\s+(?:and|but)\s+|,\s*|\s+[—–]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoordinatedClauses();

    [GeneratedRegex(@"^(?:what|why|how|when|where|who|whom|whose|which|is|are|was|were|do|does|did|has|have|had|could|should|would|must|am|can|will|may|might|shall)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuestionOpening();

    /// <summary>
    /// A single word, optionally ending in '?'.
    /// </summary>
    [GeneratedRegex(@"^\p{L}+\??$", RegexOptions.CultureInvariant)]
    private static partial Regex SingleQuestionTerm();

    [GeneratedRegex(@"^(?:my|your|his|her|its|our|their|this|that|these|those|a|an|the)\s+\p{L}+(?:\s+so(?:\s+that)?\s+I\s+(?:can|could|may|might)\s+[^.!?;]+)?[?!.]?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeterminedQuestionTerm();

    [GeneratedRegex(@"\s+and\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NominalListConjunction();

    private static readonly HashSet<string> Prepositions = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "according", "across", "among", "around", "at", "based", "between", "beyond", "by", "concerning",
        "considering", "during", "for", "from", "given", "in", "including", "into", "of", "on", "out", "over",
        "per", "regarding", "through", "throughout", "to", "under", "via", "with", "within", "without"
    };
}
