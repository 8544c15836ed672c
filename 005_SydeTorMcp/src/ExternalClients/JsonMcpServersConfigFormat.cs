using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Edits an external client's JSON settings document by changing only
/// <c>mcpServers."&lt;name&gt;"</c> and keeping every unrelated property.
/// </summary>
/// <remarks>
/// <para>
/// The document is parsed strictly, edited as a <see cref="JsonNode"/> tree, and written back
/// with the indentation of the original file and the caller's line ending. Every edit is
/// re-inspected before it is returned; an edit that cannot be verified is refused.
/// </para>
/// <para>
/// An incumbent entry is <em>replaced</em>, not patched: the launch and transport fields are
/// rebuilt from the new entry, and only the fields outside that set are carried over.
/// </para>
/// </remarks>
public sealed class JsonMcpServersConfigFormat : IMcpClientConfigFormat
{
    /// <summary>The top-level property holding the named MCP server entries.</summary>
    public const string ServersPropertyName = "mcpServers";

    /// <summary>
    /// Comments, trailing commas and repeated property names are all refused, so every edit works
    /// on one unambiguous value per key instead of picking one of two same-named entries.
    /// </summary>
    private static readonly JsonDocumentOptions StrictDocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        AllowDuplicateProperties = false,
        MaxDepth = 64,
    };

    /// <summary>
    /// Every per-server property that describes how a client <em>launches</em> a server,
    /// plus the transport and authentication fields.
    /// </summary>
    /// <remarks>
    /// These are the properties a write strips before installing a new entry, so a stale server
    /// keeps no leftover switch or secret. Any other field is carried over verbatim.
    /// </remarks>
    private static readonly HashSet<string> LaunchProperties = new(StringComparer.Ordinal)
    {
        "command", "args", "env", "type", "transport",
        "url", "serverUrl", "httpUrl", "headers",
        "cwd", "bearerToken", "bearer_token_env_var",
    };

    /// <summary>
    /// Removes every launch-point and transport field from an entry, leaving every other field.
    /// </summary>
    public static void ClearLaunchCoordinates(JsonObject server)
    {
        // Removing a property that is absent does nothing, so this can run on any entry.
        foreach (string property in LaunchProperties)
            server.Remove(property);
    }

    /// <inheritdoc />
    public McpClientConfigInspection Inspect(string document, string serverName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);

        if (!TryLoad(document, out JsonObject? root, out string problem))
            return McpClientConfigInspection.Invalid(problem);
        if (!TryGetServers(root, create: false, out JsonObject? servers, out problem))
            return new McpClientConfigInspection(true, problem, false, null, false);

        // A missing mcpServers object and a missing name both read as no entry.
        if (servers is null || !servers.TryGetPropertyValue(serverName, out JsonNode? node))
            return new McpClientConfigInspection(true, null, false, null, true);

        // The entry exists but may decode to null when it is not the stdio object shape.
        return new McpClientConfigInspection(true, null, true, TryDecode(node), true);
    }

    /// <summary>
    /// Decodes every named entry in <paramref name="document"/>, keeping a copy of the raw node
    /// of each entry.
    /// </summary>
    /// <remarks>
    /// An entry whose key is blank is skipped. An entry that is not a launch point this class
    /// recognises is returned with a <see langword="null"/> decoded entry.
    /// </remarks>
    public static McpServersDocument ReadAll(string document)
    {
        if (!TryLoad(document, out JsonObject? root, out string problem))
            return new McpServersDocument(false, problem, Array.Empty<McpServersDocumentEntry>());
        if (!TryGetServers(root, create: false, out JsonObject? servers, out problem))
            return new McpServersDocument(false, problem, Array.Empty<McpServersDocumentEntry>());
        if (servers is null)
            return new McpServersDocument(true, null, Array.Empty<McpServersDocumentEntry>());

        // DeepClone detaches each raw node from the parsed tree, so callers hold copies that
        // nothing here changes later.
        McpServersDocumentEntry[] entries = servers
            .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key))
            .Select(static pair => new McpServersDocumentEntry(
                pair.Key,
                TryDecode(pair.Value),
                pair.Value?.DeepClone() as JsonObject))
            .ToArray();
        return new McpServersDocument(true, null, entries);
    }

    /// <inheritdoc />
    public McpClientConfigEdit Upsert(
        string document,
        string serverName,
        McpServerLaunchEntry entry,
        McpClientConfigTextStyle style)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(style);

        if (!TryLoad(document, out JsonObject? root, out string problem))
            return McpClientConfigEdit.Refused(problem);
        // With create set, a first registration adds an empty mcpServers object, so servers is
        // non-null past this check.
        if (!TryGetServers(root, create: true, out JsonObject? servers, out problem))
            return McpClientConfigEdit.Refused(problem);

        // An existing entry that does not decode compares unequal here and is replaced, not left
        // alone.
        if (servers!.TryGetPropertyValue(serverName, out JsonNode? existing) &&
            entry.Equals(TryDecode(existing)))
        {
            return McpClientConfigEdit.Unchanged();
        }

        JsonObject replacement = Encode(entry);
        // A non-object incumbent, such as a string, is replaced wholesale and nothing of it
        // carries over.
        if (existing is JsonObject previous)
        {
            foreach (KeyValuePair<string, JsonNode?> field in previous)
            {
                string name = field.Key;
                JsonNode? node = field.Value;
                // Launch fields and any field the new entry already set come only from the new
                // entry, so no stale switch or secret survives.
                if (LaunchProperties.Contains(name) || replacement.ContainsKey(name))
                    continue;

                // A JsonNode can have only one parent, so the carried field is cloned rather than
                // moved; a JSON null stays null.
                replacement[name] = node?.DeepClone();
            }
        }

        servers[serverName] = replacement;

        string edited = Serialize(root!, document, style);

        // The written text is parsed again and must decode to exactly the requested entry, or the
        // edit is refused.
        McpClientConfigInspection verification = Inspect(edited, serverName);
        if (!verification.IsValid || !entry.Equals(verification.Entry))
            return McpClientConfigEdit.Refused("The updated settings could not be verified, so nothing was changed.");

        return McpClientConfigEdit.Changed(edited);
    }

    /// <inheritdoc />
    public McpClientConfigEdit Remove(
        string document,
        string serverName,
        McpClientConfigTextStyle style)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(style);

        // A null document has nothing to remove; a blank one loads as an empty object and also
        // ends as unchanged.
        if (document is null)
            return McpClientConfigEdit.Unchanged();

        if (!TryLoad(document, out JsonObject? root, out string problem))
            return McpClientConfigEdit.Refused(problem);
        if (!TryGetServers(root, create: false, out JsonObject? servers, out problem))
            return McpClientConfigEdit.Refused(problem);

        if (servers is null || !servers.ContainsKey(serverName))
            return McpClientConfigEdit.Unchanged();

        servers.Remove(serverName);

        string edited = Serialize(root!, document, style);

        McpClientConfigInspection verification = Inspect(edited, serverName);
        // A removal counts only if the reparsed text is valid and the name is gone.
        if (!verification.IsValid || verification.HasEntry)
            return McpClientConfigEdit.Refused("The updated settings could not be verified, so nothing was changed.");

        return McpClientConfigEdit.Changed(edited);
    }

    #region Load / save helpers

    /// <summary>
    /// Parses a settings document strictly as a JSON object. An empty document is a normal
    /// first write; everything else must be well-formed with unique property names.
    /// </summary>
    private static bool TryLoad(string? document, [NotNullWhen(true)] out JsonObject? root, out string problem)
    {
        root = null;
        problem = string.Empty;

        // A blank or whitespace-only document is a first write and starts as an empty object.
        if (string.IsNullOrWhiteSpace(document))
        {
            root = new JsonObject();
            return true;
        }

        try
        {
            // A top-level array or literal parses as JSON but is refused, since it has no
            // mcpServers property.
            if (JsonNode.Parse(document, documentOptions: StrictDocumentOptions) is not JsonObject parsed)
            {
                problem = "The settings file does not contain a JSON object.";
                return false;
            }

            // Realise the whole tree now so a problem the strict parse deferred still
            // surfaces as a typed refusal rather than an exception deeper in the editor.
            parsed.ToJsonString();
            root = parsed;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            problem = "The settings file is not valid JSON" + DescribeJsonError(ex) + ".";
            return false;
        }
    }

    /// <summary>
    /// Locates a syntax error for the user without relying on exception message text.
    /// </summary>
    private static string DescribeJsonError(Exception ex)
    {
        return ex is JsonException { LineNumber: { } line }
            ? $" (line {line + 1})"
            : string.Empty;
    }

    /// <summary>
    /// Resolves <c>mcpServers</c>, optionally creating it for a first registration. A present
    /// but non-object value is refused rather than overwritten, so an unusual user layout is
    /// never discarded silently.
    /// </summary>
    private static bool TryGetServers(
        JsonObject root,
        bool create,
        out JsonObject? servers,
        out string problem)
    {
        problem = string.Empty;
        servers = null;

        if (!root.TryGetPropertyValue(ServersPropertyName, out JsonNode? node))
        {
            if (create)
            {
                servers = new JsonObject();
                root[ServersPropertyName] = servers;
            }

            return true;
        }

        if (node is JsonObject found)
        {
            servers = found;
            return true;
        }

        problem = $"The \"{ServersPropertyName}\" setting is not a list of servers, so it was left unchanged.";
        return false;
    }

    /// <summary>
    /// Reads one server node, returning <see langword="null"/> unless it is the stdio object
    /// shape this editor writes. A string, array, or number here is someone else's layout.
    /// </summary>
    internal static McpServerLaunchEntry? TryDecode(JsonNode? node)
    {
        if (node is not JsonObject server)
            return null;

        if (!server.TryGetPropertyValue("command", out JsonNode? commandNode) ||
            commandNode is not JsonValue commandValue ||
            !commandValue.TryGetValue(out string? command) ||
            string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var arguments = new List<string>();
        // Absent or null args decode to an empty list, which matches the empty array that Encode
        // always writes.
        if (server.TryGetPropertyValue("args", out JsonNode? argsNode) && argsNode is not null)
        {
            if (argsNode is not JsonArray argsArray)
                return null;
            foreach (JsonNode? item in argsArray)
            {
                // One non-string argument, such as a number, makes the whole entry undecodable.
                if (item is not JsonValue value || !value.TryGetValue(out string? argument))
                    return null;
                arguments.Add(argument);
            }
        }

        var environment = new List<KeyValuePair<string, string>>();
        if (server.TryGetPropertyValue("env", out JsonNode? environmentNode) && environmentNode is not null)
        {
            if (environmentNode is not JsonObject environmentObject)
                return null;
            foreach ((string name, JsonNode? nodeValue) in environmentObject)
            {
                // A blank variable name or a non-string value rejects the whole entry.
                if (string.IsNullOrWhiteSpace(name) ||
                    nodeValue is not JsonValue value ||
                    !value.TryGetValue(out string? text))
                {
                    return null;
                }
                environment.Add(new KeyValuePair<string, string>(name, text));
            }
        }

        return new McpServerLaunchEntry(command, arguments, environment);
    }

    /// <summary>Constructs the stdio server object for a new entry.</summary>
    private static JsonObject Encode(McpServerLaunchEntry entry)
    {
        var server = new JsonObject
        {
            ["command"] = entry.Command,
            ["args"] = new JsonArray(entry.Arguments.Select(
                static argument => (JsonNode?)JsonValue.Create(argument)).ToArray()),
        };

        // An empty environment is left out, and an absent env decodes back to an empty list, so
        // verification still matches.
        if (entry.EnvironmentVariables.Count > 0)
        {
            var environment = new JsonObject();
            foreach ((string name, string value) in entry.EnvironmentVariables)
                environment[name] = value;
            server["env"] = environment;
        }

        return server;
    }

    /// <summary>
    /// Writes the whole tree back out, indented like the original document, with the caller's
    /// line ending, relaxed escaping, and a trailing line break.
    /// </summary>
    private static string Serialize(JsonObject root, string original, McpClientConfigTextStyle style)
    {
        (char indentCharacter, int indentSize) = DetectIndentation(original);

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            IndentCharacter = indentCharacter,
            IndentSize = indentSize,
            NewLine = style.NewLine == "\r\n" ? "\r\n" : "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // ToJsonString ends without a line break, so one is appended in the chosen style.
        return root.ToJsonString(options) + options.NewLine;
    }

    /// <summary>
    /// Mirrors the indentation of the existing file (tab vs spaces), defaulting to two spaces
    /// for new or single-line documents.
    /// </summary>
    private static (char IndentCharacter, int IndentSize) DetectIndentation(string original)
    {
        if (string.IsNullOrEmpty(original))
            return (' ', 2);

        // The first indented non-blank line decides; lines starting at column zero, such as the
        // opening brace, are skipped. A line with four leading spaces gives (' ', 4).
        foreach (string rawLine in original.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            if (line.Length == 0 || line.Trim().Length == 0)
                continue;

            if (line[0] == '\t')
                return ('\t', 1);

            if (line[0] == ' ')
            {
                int spaces = line.Length - line.TrimStart(' ').Length;
                // Only leading spaces are counted, and the width is held between 1 and 8, so
                // twelve spaces give 8.
                return (' ', Math.Clamp(spaces, 1, 8));
            }
        }

        // A single-line or unindented document has no indented line and falls back to two spaces.
        return (' ', 2);
    }

    #endregion
}
