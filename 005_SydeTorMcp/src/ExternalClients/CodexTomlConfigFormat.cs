/*
 * Reads, adds, replaces and removes one named MCP server definition in a TOML settings document by
 * splicing text spans, so the rest of the file keeps its exact layout. Each public operation
 * parses the text with TomlDocument and runs Analyze, which gathers the server's table blocks,
 * decodes the current definition from them, and flags layouts it won't edit, such as array tables,
 * inline tables or dotted keys. Upsert and Remove then build a list of span replacements, apply
 * them from the end of the text backward, and pass the result through Verify, which re-parses it.
 * If the result doesn't hold the requested outcome, the edit is refused and the input is left as
 * it was.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Writes MCP server definitions into a TOML settings file of the shape:
/// <code>
///   [mcp_servers.name]
///   command = "..."
///   args = ["..."]
///   startup_timeout_sec = 60
///
///   [mcp_servers.name.env]
///   KEY = "value"
/// </code>
/// Keys that are not bare TOML keys are written quoted.
/// </summary>
public sealed class CodexTomlConfigFormat : IMcpClientConfigFormat
{
    /// <summary>The TOML table holding the server definitions.</summary>
    public const string ServersTableName = "mcp_servers";

    /// <summary>
    /// Only keys made entirely of ASCII letters, digits, underscores and hyphens match, so
    /// "my-server" is written bare while "my server" or "ünï" goes through FormatString as a quoted
    /// key.
    /// </summary>
    private static readonly Regex BareKey = new("^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);

    private readonly int? _startupTimeoutSeconds;

    /// <param name="startupTimeoutSeconds">
    /// Written as <c>startup_timeout_sec</c> whenever a server table is rendered, unless the
    /// table already carries the key. <c>null</c> omits the key.
    /// </param>
    public CodexTomlConfigFormat(int? startupTimeoutSeconds = 60)
    {
        // Zero and negative timeouts are rejected, while null stays allowed and means Render
        // writes no startup_timeout_sec line at all.
        if (startupTimeoutSeconds.HasValue && startupTimeoutSeconds.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startupTimeoutSeconds));
        }

        _startupTimeoutSeconds = startupTimeoutSeconds;
    }

    /// <inheritdoc />
    public McpClientConfigInspection Inspect(string? document, string serverName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);

        // A missing file is not an error: it simply holds no servers yet.
        if (document is null)
        {
            return new McpClientConfigInspection(true, null, false, null, true);
        }

        if (!TomlDocument.TryParse(document, out var toml, out var error))
        {
            return McpClientConfigInspection.Invalid($"The settings file is not valid TOML ({error}).");
        }

        // A foreign definition is checked first, because no other outcome is trustworthy while the
        // server is also spelled in a layout this class can't rewrite.
        var analysis = Analyze(toml, serverName);
        if (analysis.ForeignDefinition is not null)
        {
            return new McpClientConfigInspection(true, analysis.ForeignDefinition, true, null, false);
        }

        // An unextendable mcp_servers matters only when the server has no table of its own yet; an
        // existing [mcp_servers.name] table can still be reported and rewritten in place.
        if (analysis.Blocks.Count == 0 && analysis.ServersNotExtensible is not null)
        {
            return new McpClientConfigInspection(true, analysis.ServersNotExtensible, false, null, false);
        }

        return new McpClientConfigInspection(true, null, analysis.Blocks.Count > 0, analysis.Entry, true);
    }

    /// <inheritdoc />
    public McpClientConfigEdit Upsert(string? document, string serverName, McpServerLaunchEntry entry, McpClientConfigTextStyle style)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(style);

        var text = document ?? string.Empty;
        if (!TomlDocument.TryParse(text, out var toml, out var error))
        {
            return McpClientConfigEdit.Refused($"The settings file is not valid TOML ({error}).");
        }

        var analysis = Analyze(toml, serverName);
        if (analysis.ForeignDefinition is not null)
        {
            return McpClientConfigEdit.Refused(analysis.ForeignDefinition);
        }

        // An identical existing definition returns Unchanged before the extensibility check, so a
        // file that is already correct is left alone even when mcp_servers couldn't accept a new
        // server.
        if (analysis.Blocks.Count > 0 && entry.Equals(analysis.Entry))
        {
            return McpClientConfigEdit.Unchanged();
        }

        if (analysis.Blocks.Count == 0 && analysis.ServersNotExtensible is not null)
        {
            return McpClientConfigEdit.Refused(analysis.ServersNotExtensible);
        }

        // Any style other than exactly "\r\n", including null or a lone "\r", falls back to "\n".
        var newLine = style.NewLine == "\r\n" ? "\r\n" : "\n";
        string updated;
        if (analysis.Blocks.Count == 0)
        {
            // With no existing blocks, the whole rendered table goes after the current text;
            // Append handles the separating newlines.
            updated = Append(text, Render(serverName, entry, newLine), newLine);
        }
        else
        {
            // The server table itself is the primary block and is rewritten in place; its
            // environment sub-table is removed, since the rewritten table renders it again.
            // Other sub-tables of the server are left where they are.
            var primary = analysis.Blocks.FirstOrDefault(block => block.Path.Count == 2)
                          ?? analysis.Blocks[0];

            // Anything a config manager doesn't own — the entry's own settings aside —
            // travels with the rewritten table rather than being silently dropped.
            var preserved = primary.Path.Count == 2
                ? primary.KeyValues
                    .Where(statement =>
                        statement.Key[0] is not ("command" or "args" or "env"))
                    .Select(statement => (
                        Key: statement.Key[0],
                        Text: text[statement.Start..statement.End].Trim()))
                    .ToList()
                : new List<(string Key, string Text)>();

            // The primary edit runs from the header's start to ContentEnd, not ExtendedEnd, so
            // comments directly after its last key survive. Keys other than command, args and env
            // are kept as their trimmed source text; for example, a table holding command, args
            // and enabled = true comes back with the new command and args, then
            // startup_timeout_sec, then enabled = true. When the only blocks are sub-tables, the
            // first one serves as primary, nothing is preserved, and the full rendered table
            // replaces its span.
            var edits = new List<(int Start, int End, string Replacement)>
            {
                (primary.Start, primary.ContentEnd, Render(serverName, entry, newLine, preserved)),
            };
            // Env sub-tables are removed through ExtendedEnd, so their trailing comments go with
            // them, because Render writes a fresh env table whenever the entry has variables.
            // Sub-tables with other names, and deeper paths such as [mcp_servers.name.env.x], stay
            // in place.
            edits.AddRange(analysis.Blocks
                .Where(block => !ReferenceEquals(block, primary)
                    && block.Path.Count == 3 && block.Path[2] == "env")
                .Select(block => (block.Start, block.ExtendedEnd, string.Empty)));
            // Removing the env blocks and rewriting the primary happen in one pass, using offsets
            // taken from the original text.
            updated = ApplyEdits(text, edits);
        }

        // Verification runs on the final text, so a splice that merged into a neighbouring table
        // or broke the parse results in a refusal rather than a corrupted file.
        if (!Verify(updated, serverName, entry))
        {
            return McpClientConfigEdit.Refused("The updated settings could not be verified, so nothing was changed.");
        }

        return McpClientConfigEdit.Changed(updated);
    }

    /// <inheritdoc />
    public McpClientConfigEdit Remove(string? document, string serverName, McpClientConfigTextStyle style)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(style);

        if (document is null)
        {
            return McpClientConfigEdit.Unchanged();
        }

        if (!TomlDocument.TryParse(document, out var toml, out var error))
        {
            return McpClientConfigEdit.Refused($"The settings file is not valid TOML ({error}).");
        }

        var analysis = Analyze(toml, serverName);
        if (analysis.ForeignDefinition is not null)
        {
            return McpClientConfigEdit.Refused(analysis.ForeignDefinition);
        }

        if (analysis.Blocks.Count == 0)
        {
            return McpClientConfigEdit.Unchanged();
        }

        // Every block for the server is deleted, the table and all its sub-tables, each through
        // ExtendedEnd so the comments right after it disappear too.
        var updated = ApplyEdits(document, analysis.Blocks
            .Select(block => (block.Start, block.ExtendedEnd, string.Empty))
            .ToList());

        // Removing the table that ends the file would otherwise leave the blank lines it
        // was set off by behind.
        if (analysis.Blocks.Any(block => block.ExtendedEnd == document.Length))
        {
            updated = TrimTrailingBlankLines(updated);
        }

        // A null expectation means Verify only passes when no table for this server remains.
        if (!Verify(updated, serverName, null))
        {
            return McpClientConfigEdit.Refused("The updated settings could not be verified, so nothing was changed.");
        }

        return McpClientConfigEdit.Changed(updated);
    }

    /// <summary>
    /// Collects the table header at <paramref name="headerIndex"/> together with the
    /// key/value statements written under it, up to the next table.
    /// </summary>
    private static Block BuildBlock(IReadOnlyList<TomlStatement> statements, int headerIndex)
    {
        // The block's span starts at the header itself, and contentEnd begins at the header's end
        // so that a table with no keys still covers its header line.
        var header = statements[headerIndex];
        var nextHeader = headerIndex + 1;
        var start = header.Start;
        var contentEnd = header.End;

        var keyValues = new List<TomlStatement>();
        // Scanning stops at the next table or array-table header. Only key/value statements move
        // contentEnd, so a comment between two keys stays inside the block but a comment after the
        // last key does not.
        for (var index = headerIndex + 1; index < statements.Count; index++)
        {
            var statement = statements[index];
            if (statement.Kind is TomlStatementKind.Table or TomlStatementKind.ArrayTable)
            {
                break;
            }

            if (statement.Kind == TomlStatementKind.KeyValue)
            {
                keyValues.Add(statement);
                contentEnd = statement.End;
            }
        }

        // The extension takes in only comment statements that start exactly where the previous
        // span ended. For example, with a key ending at 40, a comment spanning 40–55 and another
        // spanning 55–70, extendedEnd reaches 70. Any gap or any other statement kind stops it.
        var extendedEnd = contentEnd;
        foreach (var comment in statements.Skip(nextHeader))
        {
            // Statements already covered by the header or its key/values are skipped, so the walk
            // only looks past contentEnd.
            if (comment.Start < contentEnd)
            {
                continue;
            }

            if (comment.Kind != TomlStatementKind.Comment || comment.Start != extendedEnd)
            {
                break;
            }

            extendedEnd = comment.End;
        }

        return new Block(header.Path, start, contentEnd, extendedEnd, keyValues);
    }

    /// <summary>Decodes the single definition, or <c>null</c> if a block is malformed.</summary>
    private static McpServerLaunchEntry? DecodeEntry(IReadOnlyList<Block> blocks)
    {
        if (blocks.Count == 0)
        {
            return null;
        }

        string? executable = null;
        List<string>? arguments = null;
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);

        // Key/values from every block are read in document order with the server prefix stripped,
        // so [mcp_servers.x.env] FOO = "1" is seen as ["env", "FOO"]. A later assignment of the
        // same setting overwrites an earlier one, and unrecognised keys are ignored.
        foreach (var statement in blocks.SelectMany(block => block.KeyValues))
        {
            var relative = statement.FullPath.Skip(2).ToArray();
            switch (relative)
            {
                case ["command"]:
                    // A command that isn't a TOML string makes the whole definition undecodable
                    // instead of being skipped.
                    if (statement.Value is not TomlString command)
                    {
                        return null;
                    }
                    executable = command.Value;
                    break;

                case ["args"]:
                    // Args must be an array whose items are all strings; one number or nested
                    // array rejects the definition.
                    if (statement.Value is not TomlArray array
                        || array.Items.Any(item => item is not TomlString))
                    {
                        return null;
                    }
                    arguments = array.Items.Cast<TomlString>().Select(item => item.Value).ToList();
                    break;

                case ["env"]:
                    if (statement.Value is not TomlInlineTable inline)
                    {
                        return null;
                    }
                    foreach (var pair in inline.Entries)
                    {
                        // An inline env such as env = { A = "1" } is accepted only when each key
                        // has a single segment and each value is a string.
                        if (pair.Key.Count != 1 || pair.Value is not TomlString value)
                        {
                            return null;
                        }
                        environment[pair.Key[0]] = value.Value;
                    }
                    break;

                // Variables given as env.KEY, whether through dotted keys or an
                // [mcp_servers.x.env] table, end up in the same map as the inline form.
                case ["env", var key]:
                    if (statement.Value is not TomlString envValue)
                    {
                        return null;
                    }
                    environment[key] = envValue.Value;
                    break;
            }
        }

        // A definition with no command, or only whitespace, decodes as null; missing args decode
        // as an empty list.
        if (string.IsNullOrWhiteSpace(executable))
        {
            return null;
        }

        return new McpServerLaunchEntry(executable, arguments ?? new List<string>(), environment);
    }

    /// <summary>The definition exactly as this format spells it, in the document's own newline style.</summary>
    internal string Render(string serverName, McpServerLaunchEntry entry, string newLine,
        IReadOnlyList<(string Key, string Text)>? preserved = null)
    {
        // The table is always written as header, command, args, optional timeout, preserved lines,
        // then an optional env table after a blank line.
        preserved ??= Array.Empty<(string Key, string Text)>();

        var tablePath = ServersTableName + "." + FormatKey(serverName);
        var builder = new StringBuilder()
            .Append('[').Append(tablePath).Append(']').Append(newLine)
            .Append("command = ").Append(FormatString(entry.Command)).Append(newLine)
            .Append("args = [").Append(string.Join(", ", entry.Arguments.Select(FormatString))).Append(']').Append(newLine);

        // A preserved startup_timeout_sec suppresses the configured one, so a value the user set
        // by hand wins over the default.
        if (_startupTimeoutSeconds is { } seconds
            && !preserved.Any(item => item.Key == "startup_timeout_sec"))
        {
            builder.Append("startup_timeout_sec = ").Append(seconds.ToString(CultureInfo.InvariantCulture)).Append(newLine);
        }

        foreach (var (_, text) in preserved)
        {
            builder.Append(text).Append(newLine);
        }

        // An entry with no environment variables gets no env table at all, not an empty one.
        if (entry.EnvironmentVariables.Count > 0)
        {
            builder.Append(newLine).Append('[').Append(tablePath).Append(".env]").Append(newLine);
            foreach (var (key, value) in entry.EnvironmentVariables)
            {
                // Variable names go through FormatKey as well, so a name with spaces or dots
                // becomes a quoted key rather than a dotted path.
                builder.Append(FormatKey(key)).Append(" = ").Append(FormatString(value)).Append(newLine);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Never trust the text manipulation in isolation: the updated document must parse and
    /// carry exactly the definition that was asked for. <paramref name="expected"/> of
    /// <c>null</c> asserts removal.
    /// </summary>
    private static bool Verify(string updated, string serverName, McpServerLaunchEntry? expected)
    {
        if (!TomlDocument.TryParse(updated, out var toml, out _))
        {
            return false;
        }

        var analysis = Analyze(toml, serverName);
        if (analysis.ForeignDefinition is not null)
        {
            return false;
        }

        // For an upsert, the re-parsed definition has to equal the requested entry, so any
        // difference in command, arguments or variables fails the check.
        return expected is null
            ? analysis.Blocks.Count == 0
            : expected.Equals(analysis.Entry);
    }

    private static Analysis Analyze(TomlDocument document, string serverName)
    {
        // Both prefixes are compared by exact, case-sensitive segments, so a server named "X"
        // doesn't match a table for "x".
        var servers = new[] { ServersTableName };
        var server = new[] { ServersTableName, serverName };

        var blocks = new List<Block>();
        string? foreign = null;
        string? notExtensible = null;

        var statements = document.Statements;
        for (var index = 0; index < statements.Count; index++)
        {
            var statement = statements[index];
            switch (statement.Kind)
            {
                case TomlStatementKind.ArrayTable:
                    // An [[mcp_servers.name]] array table, or one nested under it, blocks any edit
                    // of the server. An [[mcp_servers]] array table only blocks adding a new one.
                    if (StartsWith(statement.Path, server))
                    {
                        // ??= keeps the first problem found, so the message describes the earliest
                        // offending statement in the document.
                        foreign ??= $"The \"{serverName}\" server is written as an array of tables, " +
                            "which can't be updated automatically.";
                    }
                    else if (statement.Path.Count == 1 && StartsWith(statement.Path, servers))
                    {
                        notExtensible ??= "\"mcp_servers\" is written as an array of tables, so " +
                            "a server can't be added automatically.";
                    }
                    break;

                case TomlStatementKind.Table:
                    // This matches the server table and every nested sub-table, so
                    // [mcp_servers.name.env] becomes its own block.
                    if (StartsWith(statement.Path, server))
                    {
                        blocks.Add(BuildBlock(statements, index));
                    }
                    break;

                case TomlStatementKind.KeyValue:
                    var fullPath = statement.FullPath;
                    // A root assignment such as mcp_servers = { ... } makes the servers table
                    // closed to new tables in TOML. It also counts as foreign when one of its
                    // entries starts with this server's name.
                    if (fullPath.Count == 1 && fullPath[0] == ServersTableName)
                    {
                        if (statement.Value is TomlInlineTable inline)
                        {
                            if (inline.Entries.Any(item => item.Key[0] == serverName))
                            {
                                foreign ??= $"The \"{serverName}\" server is written inside an inline \"{ServersTableName}\" table, " +
                                    "which can't be updated automatically.";
                            }
                        }

                        notExtensible ??= "\"mcp_servers\" is written as an inline value, so " +
                            "a server can't be added automatically.";
                    }
                    else if (StartsWith(fullPath, server) && !StartsWith(statement.Path, server))
                    {
                        foreign ??= $"The \"{serverName}\" server is written with dotted keys " +
                            "or an inline table, which can't be updated automatically.";
                    }
                    break;
            }
        }

        return new Analysis(blocks, DecodeEntry(blocks), foreign, notExtensible);
    }

    private static string Append(string text, string rendered, string newLine)
    {
        // Empty or whitespace-only text gets the table directly after it, with no separating blank
        // line.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text + rendered;
        }

        var builder = new StringBuilder(text);
        // A last line without a newline is terminated first, and then a blank line is added unless
        // one is already there. For example, "a = 1" becomes "a = 1\n\n" before the table.
        if (!text.EndsWith('\n'))
        {
            builder.Append(newLine);
        }

        if (!EndsWithBlankLine(builder.ToString()))
        {
            builder.Append(newLine);
        }

        return builder.Append(rendered).ToString();
    }

    /// <summary>
    /// This expects text ending in a newline. It steps back over the final "\n" and an optional
    /// "\r" and checks whether the character before is also "\n". For example, with "a\r\n\r\n"
    /// (length 6), end goes from 5 to 4, and text[3] is "\n", so the result is true.
    /// </summary>
    private static bool EndsWithBlankLine(string text)
    {
        var end = text.Length - 1;
        if (end > 0 && text[end - 1] == '\r')
        {
            end--;
        }

        return end == 0 || text[end - 1] == '\n';
    }

    private static string ApplyEdits(string text, List<(int Start, int End, string Replacement)> edits)
    {
        var builder = new StringBuilder(text);
        // Edits are applied from the highest start offset down, so each splice leaves the offsets
        // of the edits before it valid; the edits must not overlap.
        foreach (var (start, end, replacement) in edits.OrderByDescending(edit => edit.Start))
        {
            builder.Remove(start, end - start);
            builder.Insert(start, replacement);
        }

        return builder.ToString();
    }

    private static string TrimTrailingBlankLines(string text)
    {
        var end = text.Length;
        while (end > 0)
        {
            // A line ending is counted as two characters for "\r\n" and one for a bare "\n". Text
            // that doesn't end in a newline is returned unchanged.
            var newLine = text[end - 1] == '\n' ? (end >= 2 && text[end - 2] == '\r' ? 2 : 1) : 0;
            if (newLine == 0)
            {
                break;
            }

            var lineEnd = end - newLine;
            // For example, with "a = 1\n\n" the empty final line is dropped, giving "a = 1\n", and
            // then the loop stops at "a = 1". The last content line keeps its newline, and text
            // made only of blank lines becomes empty.
            var lineStart = lineEnd == 0 ? 0 : text.LastIndexOf('\n', lineEnd - 1) + 1;
            if (!string.IsNullOrWhiteSpace(text[lineStart..lineEnd]))
            {
                break;
            }

            end = lineStart;
        }

        return text[..end];
    }

    private static bool StartsWith(IReadOnlyList<string> path, IReadOnlyList<string> prefix)
    {
        // A path equal to the prefix counts as a match, which is how a table header equal to the
        // server path itself is found.
        if (path.Count < prefix.Count)
        {
            return false;
        }

        for (var index = 0; index < prefix.Count; index++)
        {
            if (!string.Equals(path[index], prefix[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Writes a key bare when TOML allows it, quoted otherwise.</summary>
    internal static string FormatKey(string key)
    {
        // Server names and variable names both go through here, so only keys matching BareKey
        // appear unquoted in the rendered table.
        return BareKey.IsMatch(key) ? key : FormatString(key);
    }

    /// <summary>Writes a TOML basic string with the required escapes.</summary>
    internal static string FormatString(string value)
    {
        var builder = new StringBuilder(value.Length + 2).Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"':
                    builder.Append("\\\"");
                    break;

                case '\\':
                    builder.Append("\\\\");
                    break;

                case '\b':
                    builder.Append("\\b");
                    break;

                case '\t':
                    builder.Append("\\t");
                    break;

                case '\n':
                    builder.Append("\\n");
                    break;

                case '\f':
                    builder.Append("\\f");
                    break;

                case '\r':
                    builder.Append("\\r");
                    break;

                default:
                    if (character < ' ' || character == '\u007F')
                    {
                        builder.Append("\\u").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(character);
                    }
                    break;
            }
        }

        return builder.Append('"').ToString();
    }

    /// <summary>
    /// One server's table plus the key/value statements written directly under it.
    /// <see cref="Start"/>/<see cref="ContentEnd"/> bracket the header through its last key/value,
    /// while <see cref="ExtendedEnd"/> also reaches through the comment statements that directly
    /// follow, so deleting the block doesn't leave them behind.
    /// </summary>
    private sealed record Block(
        IReadOnlyList<string> Path,
        int Start,
        int ContentEnd,
        int ExtendedEnd,
        IReadOnlyList<TomlStatement> KeyValues);

    /// <summary>The outcome of examining a document for one server's definition.</summary>
    private sealed record Analysis(
        IReadOnlyList<Block> Blocks,
        McpServerLaunchEntry? Entry,
        string? ForeignDefinition,
        string? ServersNotExtensible);
}
