/*
 * Parses TOML text into an ordered list of statements whose spans tile the input, so a caller can
 * find an entry by path and splice new text between untouched neighbours. TryParse runs a
 * single-use Parser that moves one cursor and a line counter through the text. It emits one
 * TomlStatement per blank line, comment line, table header, array-of-tables header or key/value
 * entry, and an entry whose value runs over several lines spans all of them. Each header and entry
 * is also reported to a Semantics tracker, which records tables, dotted tables, values and
 * array-of-tables instances under encoded path keys and throws on conflicting definitions. A parse
 * failure becomes a false result with an error message.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// A lossless read model for the TOML files SydeTor edits. Every statement
/// keeps the exact source span it was parsed from, so editing can replace an
/// entry and carry the remaining text through byte for byte.
/// </summary>
/// <param name="Kind">Whether this statement is an entry, a table header, an array-of-tables header, a comment line or a blank line.</param>
/// <param name="Start">The absolute offset where the statement begins.</param>
/// <param name="End">The absolute offset just after the statement, including any line break.</param>
/// <param name="Line">The one-based source line the statement starts on.</param>
/// <param name="Path">The enclosing table path for a key; the header path for a header; empty otherwise.</param>
/// <param name="Key">The key within <paramref name="Path"/> for a key entry; empty otherwise.</param>
/// <param name="Value">The parsed value for a key entry; otherwise <c>null</c>.</param>
internal sealed record TomlStatement(
    TomlStatementKind Kind,
    int Start,
    int End,
    int Line,
    IReadOnlyList<string> Path,
    IReadOnlyList<string> Key,
    TomlValue? Value)
{
    /// <summary>The full dotted path to a key entry, or the header path for a header.</summary>
    public IReadOnlyList<string> FullPath =>
        Kind == TomlStatementKind.KeyValue ? [.. Path, .. Key] : Path;
}

/// <summary>
/// A pragmatic TOML parser for the subset SydeTor needs: scalars, arrays,
/// unmodified inline tables, comments and table headers (including array of
/// tables), ordered as source. It keeps exact spans for lossless editing and
/// does not normalise anything.
/// </summary>
/// <remarks>
/// Unsupported or malformed constructs are rejected rather than guessed at.
/// </remarks>
internal sealed class TomlDocument
{
    /// <summary>
    /// The constructor is private, and TryParse is the only caller, so a document exists only for
    /// text that parsed in full.
    /// </summary>
    private TomlDocument(string text, IReadOnlyList<TomlStatement> statements)
    {
        Text = text;
        Statements = statements;
    }

    /// <summary>
    /// The exact input string; every statement's Start and End are offsets into it.
    /// </summary>
    public string Text { get; }

    public IReadOnlyList<TomlStatement> Statements { get; }

    /// <summary>
    /// A null text throws before the try block, so it reaches the caller as an exception rather
    /// than a false result. On success, error is null. On failure, document is null and error holds
    /// either the "line N: ..." message of a TomlParseException or a fixed text.
    /// </summary>
    public static bool TryParse(string text, out TomlDocument? document, out string? error)
    {
        ArgumentNullException.ThrowIfNull(text);

        try
        {
            var parser = new Parser(text);
            document = new TomlDocument(text, parser.ParseDocument());
            error = null;
            return true;
        }
        catch (TomlParseException exception)
        {
            document = null;
            error = exception.Message;
            return false;
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException
            or InvalidOperationException or FormatException)
        {
            document = null;
            // Any of the four filtered exception types is reported with this fixed text instead of
            // its own message. Exception types outside the filter still propagate to the caller.
            error = "the file uses syntax that could not be read safely";
            return false;
        }
    }

    /// <summary>
    /// Carries a message meant for the user. Parser.Error prefixes the cursor's current line, while
    /// Semantics builds messages from the line number it is given.
    /// </summary>
    private sealed class TomlParseException : Exception
    {
        public TomlParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Holds the cursor (_pos) and a one-based line counter (_line). Only ConsumeNewlineOrEnd
    /// advances _line, so every line break, including those inside multi-line values, goes through
    /// it to keep error line numbers right. Semantics state builds up over one run, so an instance
    /// parses one text once.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// Accepts an optional sign and no leading zeros, with single underscores only between
        /// digits: "1_000" and "-0" match, while "01", "1__0" and "_1" do not.
        /// </summary>
        private static readonly Regex DecimalInteger = new(
            @"^[+-]?(0|[1-9](_?[0-9])*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Hex, octal and binary integers take a lowercase prefix and no sign. Hex digits may be
        /// either case, and single underscores may separate digits, as in "0xdead_BEEF".
        /// </summary>
        private static readonly Regex PrefixedInteger = new(
            @"^(0x[0-9A-Fa-f](_?[0-9A-Fa-f])*|0o[0-7](_?[0-7])*|0b[01](_?[01])*)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Needs an integer part under the same leading-zero rule, then either a fraction with an
        /// optional exponent or an exponent alone. "1e6", "-0.5" and "6.0E-3" match; ".5", "1." and
        /// "1.e3" do not.
        /// </summary>
        private static readonly Regex Float = new(
            @"^[+-]?(0|[1-9](_?[0-9])*)((\.[0-9](_?[0-9])*)([eE][+-]?[0-9](_?[0-9])*)?|[eE][+-]?[0-9](_?[0-9])*)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches inf and nan with an optional sign; other casings such as "Inf" match no pattern
        /// and are rejected.
        /// </summary>
        private static readonly Regex SpecialFloat = new(
            @"^[+-]?(inf|nan)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// These three date and time patterns check only the digit counts and separators, not
        /// whether each field is in range. The datetime form takes optional seconds, fractional
        /// seconds and a Z or ±hh:mm offset.
        /// </summary>
        private static readonly Regex LocalDate = new(
            @"^[0-9]{4}-[0-9]{2}-[0-9]{2}$", RegexOptions.CultureInvariant);
        private static readonly Regex DateTime = new(
            @"^[0-9]{4}-[0-9]{2}-[0-9]{2}[Tt ][0-9]{2}:[0-9]{2}(:[0-9]{2}(\.[0-9]+)?)?([Zz]|[+-][0-9]{2}:[0-9]{2})?$",
            RegexOptions.CultureInvariant);
        private static readonly Regex LocalTime = new(
            @"^[0-9]{2}:[0-9]{2}(:[0-9]{2}(\.[0-9]+)?)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The text being parsed; _pos indexes the next unread character in it.
        /// </summary>
        private readonly string _text;
        /// <summary>
        /// Tracks definitions at document level. Each inline table gets its own Semantics instead.
        /// </summary>
        private readonly Semantics _semantics;
        private int _pos;
        private int _line;

        public Parser(string text)
        {
            _text = text;
            _semantics = new Semantics();
            _line = 1;
        }

        /// <summary>
        /// Each pass of the loop reads exactly one logical line. It starts at lineStart, before any
        /// indentation, and ends after the line break, so consecutive statements cover the text
        /// with no gaps or overlaps. An empty text yields no statements, and a final line break
        /// does not add a trailing blank statement, because the loop ends at the end of the text.
        /// </summary>
        public List<TomlStatement> ParseDocument()
        {
            var statements = new List<TomlStatement>();
            // Empty means the root table. It holds the last header's path exactly as written, for
            // the Path of later entries.
            IReadOnlyList<string> currentPath = Array.Empty<string>();

            while (_pos < _text.Length)
            {
                var lineStart = _pos;
                var lineNumber = _line;

                SkipInlineWhitespace();

                // A whitespace-only line, or trailing whitespace at the end of the text, becomes a
                // Blank statement that includes its line break when present.
                if (AtEnd || AtNewline)
                {
                    ConsumeNewlineOrEnd();
                    statements.Add(new TomlStatement(
                        TomlStatementKind.Blank, lineStart, _pos, lineNumber,
                        Array.Empty<string>(), Array.Empty<string>(), null));
                    continue;
                }

                // The comment runs to the end of the line, and its span includes the indentation
                // and the line break.
                if (Current == '#')
                {
                    SkipComment();
                    ConsumeNewlineOrEnd();
                    statements.Add(new TomlStatement(
                        TomlStatementKind.Comment, lineStart, _pos, lineNumber,
                        Array.Empty<string>(), Array.Empty<string>(), null));
                    continue;
                }

                if (Current == '[')
                {
                    // Only two adjacent opening brackets make an array-of-tables header. With a
                    // space between them, the second '[' reaches ParseSimpleKey and fails as
                    // "expected a key".
                    var isArrayTable = Peek(1) == '[';
                    _pos += isArrayTable ? 2 : 1;
                    SkipInlineWhitespace();

                    var path = ParseKey();
                    SkipInlineWhitespace();
                    // For an array-of-tables header, the two closing brackets must also be
                    // adjacent, because the second Expect does not skip whitespace.
                    Expect(']');
                    if (isArrayTable)
                    {
                        Expect(']');
                    }

                    // Only whitespace and a comment may follow the header. Semantics is updated
                    // after this check, so a header with trailing junk never changes the tracked
                    // tables.
                    FinishLine();

                    if (isArrayTable)
                    {
                        _semantics.DefineArrayTable(path, lineNumber);
                    }
                    else
                    {
                        _semantics.DefineTable(path, lineNumber);
                    }

                    // The array-of-tables instance index is not part of currentPath, so keys under
                    // two [[p]] headers carry the same Path.
                    currentPath = path;
                    statements.Add(new TomlStatement(
                        isArrayTable ? TomlStatementKind.ArrayTable : TomlStatementKind.Table,
                        lineStart, _pos, lineNumber,
                        path, Array.Empty<string>(), null));
                    continue;
                }

                // A key/value entry. Dotted keys are flattened against the
                // enclosing table so duplicate detection stays honest.
                var key = ParseKey();
                SkipInlineWhitespace();
                Expect('=');
                SkipInlineWhitespace();

                // Strings, arrays and inline tables may cross line breaks. The statement then ends
                // after the line holding the value's end, while lineNumber stays on the first
                // line.
                var value = ParseValue();
                FinishLine();

                // Semantics resolves the key against its own current table, which includes the
                // array-of-tables instance. So the same key under two [[p]] headers is accepted,
                // but it is rejected twice under one [p].
                _semantics.DefineKey(key, value, lineNumber);

                // Key holds only the segments written on this line, relative to currentPath;
                // FullPath joins the two.
                statements.Add(new TomlStatement(
                    TomlStatementKind.KeyValue, lineStart, _pos, lineNumber,
                    currentPath, key, value));
            }

            return statements;
        }

        private bool AtEnd => _pos >= _text.Length;

        private char Current => _text[_pos];

        /// <summary>
        /// A carriage return counts as a line break only when a line feed follows it. A lone CR is
        /// left for the callers to reject.
        /// </summary>
        private bool AtNewline => !AtEnd && (Current == '\n' || (Current == '\r' && Peek(1) == '\n'));

        /// <summary>
        /// Returns '\0' past the end of the text. None of the characters the parser compares
        /// against is '\0', so lookahead near the end fails a match instead of throwing.
        /// </summary>
        private char Peek(int offset) => _pos + offset < _text.Length ? _text[_pos + offset] : '\0';

        /// <summary>
        /// Uses the line the cursor is on now, which can be later than the statement's first line
        /// when a multi-line value is being read.
        /// </summary>
        private TomlParseException Error(string message) =>
            new($"line {_line}: {message}");

        private void SkipInlineWhitespace()
        {
            while (!AtEnd && (Current == ' ' || Current == '\t'))
            {
                _pos++;
            }
        }

        /// <summary>
        /// Stops before the line break so the caller consumes it and counts the line. A lone CR
        /// throws, but other characters in a comment are not checked.
        /// </summary>
        private void SkipComment()
        {
            while (!AtEnd && !AtNewline)
            {
                if (Current == '\r')
                {
                    throw Error("a carriage return must be followed by a line feed");
                }

                _pos++;
            }
        }

        /// <summary>
        /// Accepts the end of the text, CRLF or LF, and counts a line only when a break was
        /// consumed. Any other character throws, and this is how leftover text after a complete
        /// header or value is rejected.
        /// </summary>
        private void ConsumeNewlineOrEnd()
        {
            if (AtEnd)
            {
                return;
            }

            if (Current == '\r' && Peek(1) == '\n')
            {
                _pos += 2;
            }
            else if (Current == '\n')
            {
                _pos++;
            }
            else
            {
                throw Error("expected the end of the line");
            }

            _line++;
        }

        /// <summary>
        /// Ends a header or entry line: optional whitespace, an optional comment, then a line break
        /// or the end of the text.
        /// </summary>
        private void FinishLine()
        {
            SkipInlineWhitespace();
            if (!AtEnd && Current == '#')
            {
                SkipComment();
            }

            ConsumeNewlineOrEnd();
        }

        /// <summary>
        /// Consumes exactly the expected character without skipping whitespace, and throws
        /// "expected 'c'" at the end of the text or on any other character.
        /// </summary>
        private void Expect(char expected)
        {
            if (AtEnd || Current != expected)
            {
                throw Error($"expected '{expected}'");
            }

            _pos++;
        }

        /// <summary>
        /// Used only inside arrays and inline tables. There, line breaks and comments may appear
        /// between elements, and each line break still passes through ConsumeNewlineOrEnd so lines
        /// are counted.
        /// </summary>
        private void SkipWhitespaceCommentsAndNewlines()
        {
            while (!AtEnd)
            {
                SkipInlineWhitespace();
                if (AtEnd)
                {
                    return;
                }

                if (Current == '#')
                {
                    SkipComment();
                    continue;
                }

                if (AtNewline)
                {
                    ConsumeNewlineOrEnd();
                    continue;
                }

                return;
            }
        }

        /// <summary>Parses a possibly dotted key, returning its segments.</summary>
        private List<string> ParseKey()
        {
            // Whitespace is allowed around each dot, so "a . b" gives ["a", "b"]; quoted segments
            // keep their dots, so "a"."b.c" gives ["a", "b.c"].
            var segments = new List<string> { ParseSimpleKey() };
            while (true)
            {
                var afterWhitespace = _pos;
                SkipInlineWhitespace();
                if (AtEnd || Current != '.')
                {
                    // Rewinds over whitespace that was not followed by a dot, so ParseKey consumes
                    // only the key itself and leaves the spacing to the caller.
                    _pos = afterWhitespace;
                    break;
                }

                _pos++;
                SkipInlineWhitespace();
                segments.Add(ParseSimpleKey());
            }

            return segments;
        }

        /// <summary>
        /// A quoted key is read like a single-line string, with escapes decoded for double quotes,
        /// and may be empty. A bare key must have at least one character.
        /// </summary>
        private string ParseSimpleKey()
        {
            if (AtEnd)
            {
                throw Error("expected a key");
            }

            if (Current == '"')
            {
                // A triple quote would start a multi-line string, which this parser refuses as a
                // key.
                if (Peek(1) == '"' && Peek(2) == '"')
                {
                    throw Error("multi-line strings cannot be keys");
                }

                return ParseBasicString();
            }

            if (Current == '\'')
            {
                if (Peek(1) == '\'' && Peek(2) == '\'')
                {
                    throw Error("multi-line strings cannot be keys");
                }

                return ParseLiteralString();
            }

            var start = _pos;
            while (!AtEnd && IsBareKeyCharacter(Current))
            {
                _pos++;
            }

            if (_pos == start)
            {
                throw Error("expected a key");
            }

            return _text[start..(_pos)];
        }

        /// <summary>
        /// Bare keys are ASCII letters, digits, underscore and hyphen only, so "1234" and "a-b" are
        /// valid bare keys. Header paths follow the same rule because they also use ParseKey.
        /// </summary>
        private static bool IsBareKeyCharacter(char c) =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-';

        /// <summary>
        /// The first character picks the value type. Three quotes choose the multi-line form of
        /// either string kind, and anything else must be a scalar token.
        /// </summary>
        private TomlValue ParseValue()
        {
            if (AtEnd)
            {
                throw Error("expected a value");
            }

            switch (Current)
            {
                case '"':
                    return Peek(1) == '"' && Peek(2) == '"'
                        ? new TomlString(ParseMultilineBasicString())
                        : new TomlString(ParseBasicString());
                case '\'':
                    return Peek(1) == '\'' && Peek(2) == '\''
                        ? new TomlString(ParseMultilineLiteralString())
                        : new TomlString(ParseLiteralString());
                case '[':
                    return ParseArray();
                case '{':
                    return ParseInlineTable();
                default:
                    return ParseScalar();
            }
        }

        /// <summary>
        /// Line breaks and comments may appear anywhere between elements, and a trailing comma
        /// before ']' is accepted. A leading or doubled comma reaches ParseScalar as an empty token
        /// and fails. Elements of different types may be mixed.
        /// </summary>
        private TomlArray ParseArray()
        {
            Expect('[');
            var items = new List<TomlValue>();

            while (true)
            {
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    throw Error("unterminated array");
                }

                if (Current == ']')
                {
                    _pos++;
                    return new TomlArray(items);
                }

                items.Add(ParseValue());
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    throw Error("unterminated array");
                }

                if (Current == ',')
                {
                    _pos++;
                    continue;
                }

                if (Current == ']')
                {
                    _pos++;
                    return new TomlArray(items);
                }

                throw Error("expected ',' or ']' in an array");
            }
        }

        /// <summary>
        /// Keys are checked for duplicates and dotted-key conflicts only against a fresh Semantics,
        /// so they are scoped to this table. The outer DefineKey then records the whole table as
        /// one value, and later headers or dotted keys cannot extend it. Line breaks, comments and
        /// a trailing comma between entries are accepted.
        /// </summary>
        private TomlInlineTable ParseInlineTable()
        {
            Expect('{');
            var entries = new List<TomlKeyValue>();
            var keys = new Semantics();

            while (true)
            {
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    throw Error("unterminated inline table");
                }

                if (Current == '}')
                {
                    _pos++;
                    return new TomlInlineTable(entries);
                }

                var key = ParseKey();
                SkipInlineWhitespace();
                Expect('=');
                SkipInlineWhitespace();
                var value = ParseValue();
                // The line passed is the cursor's line after the value, which is the one shown
                // when a duplicate key is reported.
                keys.DefineKey(key, value, _line);

                entries.Add(new TomlKeyValue(key, value));

                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    throw Error("unterminated inline table");
                }

                if (Current == ',')
                {
                    _pos++;
                    continue;
                }

                if (Current == '}')
                {
                    _pos++;
                    return new TomlInlineTable(entries);
                }

                throw Error("expected ',' or '}' in an inline table");
            }
        }

        /// <summary>
        /// Reads a run of characters a scalar may contain, checks it against the literal and regex
        /// forms, and returns the raw source text without converting it to a number, boolean or
        /// date.
        /// </summary>
        private TomlScalar ParseScalar()
        {
            var start = _pos;
            while (!AtEnd && IsScalarCharacter(Current))
            {
                _pos++;
            }

            var token = _text[start..(_pos)];

            // Datetimes may use a single space as their date/time separator.
            if (LocalDate.IsMatch(token) && !AtEnd && Current == ' ' &&
                char.IsAsciiDigit(Peek(1)) && char.IsAsciiDigit(Peek(2)) && Peek(3) == ':')
            {
                // Joins a date token and a time written after one space, for example a date, a
                // space and 07:32:00, into one token for the DateTime pattern. This needs two
                // digits and a colon after the space, so a date followed by a comment is
                // unaffected.
                _pos++;
                while (!AtEnd && IsScalarCharacter(Current))
                {
                    _pos++;
                }

                token = _text[start..(_pos)];
            }

            // An empty token means the value starts with a character no value form can begin with,
            // such as ',' or '='.
            if (token.Length == 0)
            {
                throw Error("expected a value");
            }

            // "true" and "false" are matched case-sensitively. Every accepted form is stored as
            // the exact token text.
            if (token is "true" or "false" ||
                DecimalInteger.IsMatch(token) ||
                PrefixedInteger.IsMatch(token) ||
                Float.IsMatch(token) ||
                SpecialFloat.IsMatch(token) ||
                LocalDate.IsMatch(token) ||
                DateTime.IsMatch(token) ||
                LocalTime.IsMatch(token))
            {
                return new TomlScalar(token);
            }

            throw Error($"'{Truncate(token)}' is not a valid value");
        }

        private static bool IsScalarCharacter(char c) =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                or '+' or '-' or '.' or '_' or ':';

        /// <summary>
        /// Keeps the first 24 characters and adds an ellipsis, so a long bad token does not flood
        /// the error message.
        /// </summary>
        private static string Truncate(string value) =>
            value.Length <= 24 ? value : value[..24] + "…";

        /// <summary>
        /// Single-line and double-quoted. Escapes are decoded through AppendEscape, a tab may
        /// appear raw, and a line break or any CR ends the string with an error.
        /// </summary>
        private string ParseBasicString()
        {
            Expect('"');
            var builder = new StringBuilder();

            while (true)
            {
                if (AtEnd || AtNewline || Current == '\r')
                {
                    throw Error("unterminated string");
                }

                var c = Current;
                if (c == '"')
                {
                    _pos++;
                    return builder.ToString();
                }

                if (c == '\\')
                {
                    _pos++;
                    AppendEscape(builder);
                    continue;
                }

                RejectControlCharacter(c, allowNewlines: false);

                builder.Append(c);
                _pos++;
            }
        }

        /// <summary>
        /// Skips the opening three quotes, then drops a line break that directly follows them.
        /// Embedded line breaks, LF or CRLF, are stored as '\n'.
        /// </summary>
        private string ParseMultilineBasicString()
        {
            _pos += 3;
            TrimLeadingNewline();

            var builder = new StringBuilder();

            while (true)
            {
                if (AtEnd)
                {
                    throw Error("unterminated multi-line string");
                }

                var c = Current;

                if (c == '"' && Peek(1) == '"' && Peek(2) == '"')
                {
                    // A run of three to five quotes closes the string. For example, a run of five
                    // stores two quotes as content and then closes.
                    var closingRun = CountRun('"');
                    if (closingRun > 5)
                    {
                        throw Error("too many quotes at the end of a multi-line string");
                    }

                    // Up to two quotes immediately before the closing run are content.
                    builder.Append('"', closingRun - 3);
                    _pos += closingRun;
                    return builder.ToString();
                }

                // A backslash followed only by spaces or tabs up to a line break is a line-ending
                // backslash. It removes the break and all whitespace and line breaks after it, up
                // to the next other character.
                if (c == '\\')
                {
                    var lookahead = _pos + 1;
                    while (lookahead < _text.Length && (_text[lookahead] == ' ' || _text[lookahead] == '\t'))
                    {
                        lookahead++;
                    }

                    if (lookahead < _text.Length &&
                        (_text[lookahead] == '\n' || (_text[lookahead] == '\r' && lookahead + 1 < _text.Length && _text[lookahead + 1] == '\n')))
                    {
                        // Each line break skipped here still goes through ConsumeNewlineOrEnd so
                        // the line counter stays right.
                        _pos = lookahead;
                        while (!AtEnd && (Current == ' ' || Current == '\t' || AtNewline))
                        {
                            if (AtNewline)
                            {
                                ConsumeNewlineOrEnd();
                            }
                            else
                            {
                                _pos++;
                            }
                        }

                        continue;
                    }

                    // Otherwise this is an ordinary escape. A backslash followed by spaces that do
                    // not lead to a line break fails as an invalid escape.
                    _pos++;
                    AppendEscape(builder);
                    continue;
                }

                if (AtNewline)
                {
                    builder.Append('\n');
                    ConsumeNewlineOrEnd();
                    continue;
                }

                // A lone CR is not a line break, so it reaches this check and is rejected as a
                // control character.
                RejectControlCharacter(c, allowNewlines: false);

                builder.Append(c);
                _pos++;
            }
        }

        /// <summary>
        /// Returns the raw characters between the quotes without escape handling, so a single-line
        /// literal string cannot contain a single quote.
        /// </summary>
        private string ParseLiteralString()
        {
            Expect('\'');
            var start = _pos;

            while (true)
            {
                if (AtEnd || AtNewline || Current == '\r')
                {
                    throw Error("unterminated string");
                }

                if (Current == '\'')
                {
                    var value = _text[start..(_pos)];
                    _pos++;
                    return value;
                }

                RejectControlCharacter(Current, allowNewlines: false);
                _pos++;
            }
        }

        /// <summary>
        /// Mirrors the multi-line basic string without escapes. It drops one leading line break,
        /// stores embedded breaks as '\n', and counts one or two extra closing quotes as content.
        /// </summary>
        private string ParseMultilineLiteralString()
        {
            _pos += 3;
            TrimLeadingNewline();

            var builder = new StringBuilder();

            while (true)
            {
                if (AtEnd)
                {
                    throw Error("unterminated multi-line string");
                }

                if (Current == '\'' && Peek(1) == '\'' && Peek(2) == '\'')
                {
                    var closingRun = CountRun('\'');
                    if (closingRun > 5)
                    {
                        throw Error("too many quotes at the end of a multi-line string");
                    }

                    builder.Append('\'', closingRun - 3);
                    _pos += closingRun;
                    return builder.ToString();
                }

                if (AtNewline)
                {
                    builder.Append('\n');
                    ConsumeNewlineOrEnd();
                    continue;
                }

                RejectControlCharacter(Current, allowNewlines: false);
                builder.Append(Current);
                _pos++;
            }
        }

        /// <summary>
        /// Drops only a line break that comes directly after the opening delimiter; whitespace
        /// before it keeps the break as content.
        /// </summary>
        private void TrimLeadingNewline()
        {
            if (AtNewline)
            {
                ConsumeNewlineOrEnd();
            }
        }

        /// <summary>
        /// Counts consecutive copies of c from the cursor without moving it, stopping at the end of
        /// the text.
        /// </summary>
        private int CountRun(char c)
        {
            var count = 0;
            while (_pos + count < _text.Length && _text[_pos + count] == c)
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// A tab is always allowed. Every other character below a space, and DEL, throws. Line
        /// breaks are handled by the callers before this point.
        /// </summary>
        private void RejectControlCharacter(char c, bool allowNewlines)
        {
            if (c == '\t' || (allowNewlines && c == '\n'))
            {
                return;
            }

            if (c < ' ' || c == '\x7f')
            {
                throw Error("control characters are not allowed in strings");
            }
        }

        private void AppendEscape(StringBuilder builder)
        {
            if (AtEnd)
            {
                throw Error("unterminated escape sequence");
            }

            var escape = Current;
            _pos++;

            switch (escape)
            {
                case 'b':
                    builder.Append('\b');
                    break;
                case 't':
                    builder.Append('\t');
                    break;
                case 'n':
                    builder.Append('\n');
                    break;
                case 'f':
                    builder.Append('\f');
                    break;
                case 'r':
                    builder.Append('\r');
                    break;
                case 'e':
                    builder.Append('\x1b');
                    break;
                case '"':
                    builder.Append('"');
                    break;
                case '\\':
                    builder.Append('\\');
                    break;
                case 'x':
                    AppendCodePoint(builder, 2);
                    break;
                case 'u':
                    AppendCodePoint(builder, 4);
                    break;
                case 'U':
                    AppendCodePoint(builder, 8);
                    break;
                default:
                    throw Error($"'\\{escape}' is not a valid escape sequence");
            }
        }

        /// <summary>
        /// All digits must be hex and present. The value must be at most 0x10FFFF and outside the
        /// surrogate range, which char.ConvertFromUtf32 would reject. For example, \U00010000
        /// appends two UTF-16 chars, a surrogate pair.
        /// </summary>
        private void AppendCodePoint(StringBuilder builder, int digits)
        {
            if (_pos + digits > _text.Length)
            {
                throw Error("incomplete unicode escape");
            }

            var hex = _text.Substring(_pos, digits);
            if (hex.Any(ch => !Uri.IsHexDigit(ch)) ||
                !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var codePoint) ||
                codePoint > 0x10FFFF || codePoint is >= 0xD800 and <= 0xDFFF)
            {
                throw Error($"'{hex}' is not a valid unicode escape");
            }

            _pos += digits;
            builder.Append(char.ConvertFromUtf32((int)codePoint));
        }
    }

    /// <summary>
    /// Enforces TOML's rules against redefinition. Every path is stored as a string built by
    /// Append, and each array-of-tables instance adds "#index" after its path. _current is where
    /// plain keys land.
    /// </summary>
    private sealed class Semantics
    {
        // Tables that have been defined with an explicit header.
        private readonly HashSet<string> _explicitTables = new(StringComparer.Ordinal);

        // Tables created implicitly by a dotted key, which must not later be
        // redefined as either a header or an inline table.
        private readonly HashSet<string> _dottedTables = new(StringComparer.Ordinal);

        // Every key assigned a value.
        private readonly HashSet<string> _values = new(StringComparer.Ordinal);

        // Array-of-table instances, keyed by path, with the next free index.
        private readonly Dictionary<string, int> _arrayTables = new(StringComparer.Ordinal);

        /// <summary>
        /// The encoded path of the table that key/value lines attach to. It is empty, meaning the
        /// root, until the first header.
        /// </summary>
        private string _current = string.Empty;

        /// <summary>
        /// Rejects a header naming an array of tables, a table already opened by a header or a
        /// dotted key, or a value. Parent tables implied by a header are not recorded, so [a.b]
        /// followed by [a] is accepted, but [a] twice is not.
        /// </summary>
        public void DefineTable(IReadOnlyList<string> path, int line)
        {
            var full = ResolveHeader(path, line);

            if (_arrayTables.ContainsKey(full))
            {
                throw new TomlParseException($"line {line}: '{Describe(path)}' is already an array of tables");
            }

            if (_explicitTables.Contains(full) || _dottedTables.Contains(full))
            {
                throw new TomlParseException($"line {line}: table '{Describe(path)}' is defined more than once");
            }

            if (_values.Contains(full))
            {
                throw new TomlParseException($"line {line}: '{Describe(path)}' is already a value");
            }

            _explicitTables.Add(full);
            _current = full;
        }

        /// <summary>
        /// Each header opens the next instance. Two [[p]] headers store _arrayTables["/1:p"] = 2
        /// and leave _current at "/1:p#1". The check makes a name used as a plain table, dotted
        /// table or value unable to become an array of tables.
        /// </summary>
        public void DefineArrayTable(IReadOnlyList<string> path, int line)
        {
            var full = ResolveHeader(path, line);

            if (_explicitTables.Contains(full) || _dottedTables.Contains(full) || _values.Contains(full))
            {
                throw new TomlParseException($"line {line}: '{Describe(path)}' is already defined and cannot become an array of tables");
            }

            var index = _arrayTables.TryGetValue(full, out var next) ? next : 0;
            _arrayTables[full] = index + 1;
            _current = full + "#" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks the dotted segments from _current. For example, under [s] the key a.b = 1 claims
        /// "/1:s/1:a" as a dotted table and stores the value at "/1:s/1:a/1:b". A second a.c = 2
        /// under [s] may reuse that dotted table. A dotted segment that names a value, an array of
        /// tables or a header table is rejected.
        /// </summary>
        public void DefineKey(IReadOnlyList<string> key, TomlValue value, int line)
        {
            // Dotted keys create (and claim) intermediate tables implicitly.
            var table = _current;
            for (var i = 0; i < key.Count - 1; i++)
            {
                table = Append(table, key[i]);
                if (_values.Contains(table) || _arrayTables.ContainsKey(table) || _explicitTables.Contains(table))
                {
                    throw new TomlParseException($"line {line}: key '{Describe(key)}' extends a value or table that is already defined");
                }

                _dottedTables.Add(table);
            }

            // The last segment must be entirely new: not a value, not any kind of table, and not
            // an array of tables.
            var full = Append(table, key[^1]);
            if (_values.Contains(full) || _explicitTables.Contains(full) || _dottedTables.Contains(full) || _arrayTables.ContainsKey(full))
            {
                throw new TomlParseException($"line {line}: key '{Describe(key)}' is defined more than once");
            }

            _values.Add(full);
        }

        // Resolves a header path, rejecting conflicts and attaching new tables
        // to the most recent array-of-tables instance at each depth.
        private string ResolveHeader(IReadOnlyList<string> path, int line)
        {
            // Every segment before the last that names an array of tables is pinned to its newest
            // instance. So [[p]] then [p.q] resolves to "/1:p#0/1:q". The last segment is left
            // without an index so DefineArrayTable can count its instances.
            var full = string.Empty;
            for (var i = 0; i < path.Count; i++)
            {
                full = Append(full, path[i]);
                if (i == path.Count - 1)
                {
                    continue;
                }

                if (_values.Contains(full))
                {
                    throw new TomlParseException($"line {line}: '{Describe(path)}' extends a value that is already defined");
                }

                if (_arrayTables.TryGetValue(full, out var next))
                {
                    full = full + "#" + (next - 1).ToString(CultureInfo.InvariantCulture);
                }
            }

            return full;
        }

        /// <summary>
        /// The length prefix makes the encoding unambiguous: ["a.b"] becomes "/3:a.b" while ["a",
        /// "b"] becomes "/1:a/1:b", so quoted keys holding dots or slashes cannot match another
        /// path.
        /// </summary>
        private static string Append(string path, string segment) =>
            path + "/" + segment.Length.ToString(CultureInfo.InvariantCulture) + ":" + segment;

        /// <summary>
        /// Joins the segments with dots for messages only, without quoting, so it is not
        /// reversible.
        /// </summary>
        private static string Describe(IReadOnlyList<string> path) => string.Join('.', path);
    }
}
