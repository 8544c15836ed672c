/*
 * Turns delimited text into rows of cell strings and writes rows back out. Parse strips a leading
 * byte-order mark and picks the separator with SeparatorOf. It then walks the text one character
 * at a time with a quoted flag, ending cells at the separator and rows at CR, LF or CRLF. Write
 * always emits comma-separated rows ending in CRLF, and quotes only the cells Escape flags.
 */
using System.Text;

namespace SydeTor.Vibes;

/// <summary>
/// Reads and writes delimited text: RFC 4180 quoting, CRLF or LF lines, and comma-, semicolon- or tab-separated cells
/// (pasted spreadsheet cells arrive tab-separated), the separator read from the header line.
/// </summary>
internal static class VibeCsv
{
    public static List<string[]> Parse(string? text)
    {
        var rows = new List<string[]>();
        if (string.IsNullOrEmpty(text)) return rows;
        if (text[0] == '\uFEFF') text = text[1..];
        var separator = SeparatorOf(text);

        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote adds one literal quote and skips the second. A
                // lone quote ends quoting, and any later characters up to the separator are
                // appended as they are.
                if (ch != '"') cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"' && cell.Length == 0) quoted = true;
            else if (ch == separator) { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add([.. row]);
                row.Clear();
            }
            else cell.Append(ch);
        }
        // Only text without a final line break leaves a row pending here. Example: "a,b\n" gives
        // one row and no trailing empty one.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add([.. row]);
        }
        return rows;
    }

    public static string Write(IEnumerable<IReadOnlyList<string?>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            sb.AppendJoin(',', row.Select(Escape)).Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Escape(string? cell)
    {
        cell ??= string.Empty;
        var quote = cell.IndexOfAny([',', '"', '\r', '\n']) >= 0 || (cell.Length > 0 && (char.IsWhiteSpace(cell[0]) || char.IsWhiteSpace(cell[^1])));
        return quote ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
    }

    /// <summary>The separator that occurs most often outside quotes in the first line; a comma when none does.</summary>
    private static char SeparatorOf(string text)
    {
        int commas = 0, tabs = 0, semicolons = 0;
        var quoted = false;
        foreach (var ch in text)
        {
            if (ch == '"') quoted = !quoted;
            else if (!quoted && ch is '\r' or '\n') break;
            else if (!quoted && ch == ',') commas++;
            else if (!quoted && ch == '\t') tabs++;
            else if (!quoted && ch == ';') semicolons++;
        }
        // Ties go to the comma: a tab or semicolon wins only with strictly more hits than commas.
        // Example: the header "a;b,c" counts one of each and gives ','.
        if (tabs > commas && tabs >= semicolons) return '\t';
        return semicolons > commas ? ';' : ',';
    }
}
