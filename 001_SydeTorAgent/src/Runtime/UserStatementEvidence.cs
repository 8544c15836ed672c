namespace SydeTor.Agent.Runtime;

/// <summary>
/// Local-only evidence that a user message contains a complete statement.
/// </summary>
public static class UserStatementEvidence
{
    /// <summary>
    /// True when <paramref name="statement"/> appears in <paramref name="userText"/>
    /// as a sentence of its own. Apart from spaces on the same line, the match
    /// must be preceded by the start of the text, a line break or sentence
    /// punctuation (<c>.</c>, <c>!</c>, <c>?</c>), and followed by the end of the
    /// text or a line break, or by whitespace when the statement itself ends in
    /// sentence punctuation. No other substring containment qualifies.
    /// </summary>
    public static bool ContainsCompleteStatement(string userText, string statement)
    {
        // A blank statement never qualifies. Otherwise IndexOf would report an empty match at
        // every position.
        if (string.IsNullOrWhiteSpace(statement))
        {
            return false;
        }

        var searchStart = 0;
        // A match cannot start beyond Length minus the statement length. A statement longer than
        // the text skips the loop and returns false.
        while (searchStart <= userText.Length - statement.Length)
        {
            var matchStart = userText.IndexOf(statement, searchStart, StringComparison.Ordinal);
            if (matchStart < 0)
            {
                return false;
            }

            // A sentence continuing on the same line must not unlock a
            // lookalike statement mid stream.
            var beforeWhitespace = matchStart - 1;
            // Only same-line whitespace is skipped. Stopping at '\n' lets a line break count as
            // the boundary, and a '\r' before it is skipped as whitespace.
            while (beforeWhitespace >= 0 && char.IsWhiteSpace(userText[beforeWhitespace]) && userText[beforeWhitespace] != '\n')
            {
                beforeWhitespace--;
            }

            var matchEnd = matchStart + statement.Length;
            var afterWhitespace = matchEnd;
            while (afterWhitespace < userText.Length && char.IsWhiteSpace(userText[afterWhitespace]) && userText[afterWhitespace] != '\n')
            {
                afterWhitespace++;
            }

            if ((beforeWhitespace < 0 || userText[beforeWhitespace] is '\n' or '.' or '!' or '?')
                && (afterWhitespace == userText.Length || userText[afterWhitespace] == '\n' || (statement[^1] is '.' or '!' or '?' && afterWhitespace > matchEnd)))
            {
                return true;
            }

            // Advancing by one rather than by the statement length keeps overlapping occurrences
            // in the search.
            searchStart = matchStart + 1;
        }

        return false;
    }
}
