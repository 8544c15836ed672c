using System.Text;

namespace SydeTor.Vibes.Internal;

/// <summary>Builds the contains-pattern every Likes query uses, escaping the LIKE wildcards in the search text.</summary>
internal static class VibeLikePatterns
{
    /// <summary>
    /// The ESCAPE clause appended to every Likes LIKE predicate, declaring the backslash that <see cref="Contains"/> writes before
    /// each escaped character.
    /// </summary>
    public const string EscapeClause = " ESCAPE '\\'";

    /// <summary>
    /// A <c>%…%</c> containment pattern with the backslash escape char and the LIKE wildcards <c>%</c> and <c>_</c> escaped, so the
    /// search text matches literally.
    ///
    /// <para><paramref name="escapeBrackets"/> also escapes <c>[</c>, for SQL Server, whose LIKE treats <c>[…]</c> as a character
    /// class — a likes search must mean the same thing on every provider.</para>
    /// </summary>
    public static string Contains(string text, bool escapeBrackets)
    {
        var builder = new StringBuilder("%");
        foreach (char c in text ?? string.Empty)
        {
            if (c is '%' or '_' or '\\' || (c == '[' && escapeBrackets)) { builder.Append('\\'); }
            builder.Append(c);
        }
        return builder.Append('%').ToString();
    }
}
