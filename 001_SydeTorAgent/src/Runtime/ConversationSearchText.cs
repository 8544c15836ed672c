/*
 * Finds a query anywhere in the text, ignoring case, after composing both strings to Unicode form
 * C; null text never matches.
 */
using System.Text;

namespace SydeTor.Agent.Runtime;

public static class ConversationSearchText
{
    public static string Normalize(string text) => text.Normalize(NormalizationForm.FormC);

    public static bool Contains(string? text, string query) =>
        text is not null && Normalize(text).Contains(Normalize(query), StringComparison.OrdinalIgnoreCase);
}
