/*
 * Turns the text of a SKILL.md into a SkillManifest. An optional block between two "---" lines is
 * split off as frontmatter, and everything after it becomes the instruction text. The frontmatter
 * is read line by line with one index that is passed by ref into the block readers for string
 * lists, maps, functions and parameters, so each reader leaves the index on the first line it did
 * not consume. After that pass, values under metadata fill in fields that no top-level key set,
 * and each requested permission is checked. A manifest without functions gets a default Execute
 * function, and the file entry points enforce a size cap before reading.
 */
using System.Globalization;
using System.Text;

namespace SydeTor.Skills.FileSkills;

public static class SkillManifestParser
{
    /// <summary>
    /// A <c>SKILL.md</c> larger than this is refused rather than parsed. A manifest is
    /// frontmatter plus instruction prose; anything multiple megabytes in size is almost
    /// certainly not a skill and would only cost time and memory to read.
    /// </summary>
    public const long MaxManifestBytes = 1024L * 1024L;

    /// <summary>
    /// Runs the size check before any read, so an oversized file throws InvalidDataException
    /// without its text being loaded. SourcePath is set only here after Parse returns, so calling
    /// Parse on a string leaves SourcePath untouched.
    /// </summary>
    public static SkillManifest ParseFile(string filePath)
    {
        EnsureWithinSizeCap(filePath);
        var content = File.ReadAllText(filePath);
        var manifest = Parse(content);
        manifest.SourcePath = Path.GetFullPath(filePath);
        return manifest;
    }

    /// <summary>
    /// Works the same way as ParseFile. The token reaches only the file read; the size check and
    /// the parse run synchronously.
    /// </summary>
    public static async Task<SkillManifest> ParseFileAsync(string filePath, CancellationToken ct = default)
    {
        EnsureWithinSizeCap(filePath);
        var content = await File.ReadAllTextAsync(filePath, ct);
        var manifest = Parse(content);
        manifest.SourcePath = Path.GetFullPath(filePath);
        return manifest;
    }

    /// <summary>
    /// A missing file passes this check, and the read that follows reports it. The comparison is
    /// strictly greater, so a file of exactly 1,048,576 bytes is still read.
    /// </summary>
    private static void EnsureWithinSizeCap(string filePath)
    {
        var info = new FileInfo(filePath);
        if (info.Exists && info.Length > MaxManifestBytes)
        {
            throw new InvalidDataException(
                $"Refusing to read SKILL.md at {filePath}: it is {info.Length:N0} bytes, above the {MaxManifestBytes:N0} byte manifest cap.");
        }
    }

    /// <summary>
    /// Expects non-null text. CRLF is turned into LF before any splitting, so later '\n' splits and
    /// "---" comparisons never see a trailing '\r'; a lone '\r' is left as it is.
    /// </summary>
    public static SkillManifest Parse(string content)
    {
        var manifest = new SkillManifest();

        // Normalize line endings
        content = content.Replace("\r\n", "\n");

        // Split frontmatter from body
        var (frontmatter, body) = ExtractFrontmatter(content);
        // When there is no frontmatter the whole normalized text is the body, so the instructions
        // are the full file trimmed.
        manifest.Instructions = body.Trim();

        // A "---" pair with nothing between them gives empty frontmatter, and the manifest keeps
        // its defaults apart from the instructions.
        if (!string.IsNullOrWhiteSpace(frontmatter))
        {
            ParseFrontmatter(frontmatter, manifest);
        }

        // Every file-based skill gets a default Execute method
        if (manifest.Functions.Count == 0)
        {
            // This runs after the frontmatter is read, so the default function copies the final
            // description, which may be empty. Any functions block that yields at least one entry
            // prevents this default.
            manifest.Functions.Add(new SkillManifestFunction
            {
                Name = "Execute",
                Description = manifest.Description,
                ReturnType = "string",
                Parameters =
                [
                    new SkillManifestParameter
                    {
                        Name = "input",
                        Type = "string",
                        Description = "The input to process",
                        Required = true,
                    }
                ]
            });
        }

        return manifest;
    }

    /// <summary>
    /// Leading whitespace is ignored before the "---" test, and the test is a prefix match, so a
    /// first line such as "----" also opens frontmatter. The scan looks for the first later line
    /// whose trimmed text is "---". For "---\nname: a\n---\nBody", the first newline is at 3 and
    /// the scan starts at 4. The line "name: a" is passed over, the scan moves to 12, and "---" is
    /// found there. The frontmatter is trimmed[4..12], which trims to "name: a", and the body is
    /// "Body".
    /// </summary>
    private static (string frontmatter, string body) ExtractFrontmatter(string content)
    {
        var trimmed = content.TrimStart();
        if (!trimmed.StartsWith("---"))
        {
            return ("", content);
        }

        var firstNewline = trimmed.IndexOf('\n');
        if (firstNewline < 0)
        {
            return ("", content);
        }

        var searchFrom = firstNewline + 1;
        // Using <= lets a trailing empty line be examined. At searchFrom == Length the remainder
        // is empty, nextNewline is -1, and the loop breaks.
        while (searchFrom <= trimmed.Length)
        {
            var nextNewline = trimmed.IndexOf('\n', searchFrom);
            var remainder = nextNewline < 0 ? trimmed[searchFrom..] : trimmed[searchFrom..nextNewline];

            if (remainder.Trim() == "---")
            {
                var frontmatter = trimmed[(firstNewline + 1)..searchFrom].Trim();
                // A closing "---" on the last line with no newline after it gives an empty body.
                var body = nextNewline < 0 ? "" : trimmed[(nextNewline + 1)..];
                return (frontmatter, body);
            }

            if (nextNewline < 0)
            {
                break;
            }

            searchFrom = nextNewline + 1;
        }

        // Frontmatter that is never closed is not treated as frontmatter. The whole text,
        // including the opening "---" and its keys, becomes the instructions.
        return ("", content);
    }

    private static void ParseFrontmatter(string yaml, SkillManifest manifest)
    {
        // From here on, i is the single cursor. Block readers advance it through ref, and this
        // loop resumes at whatever line they stopped on.
        var lines = yaml.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var i = 0;
        // Only the first top-level occurrence of a key is read. A later duplicate would otherwise
        // silently replace an earlier value, which reads as a second source of truth for no reason.
        var claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (i < lines.Count)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                i++;
                continue;
            }

            var indent = GetIndent(line);

            // String-list blocks and function properties consume their own lines below. Only a key
            // on its own (non-indented) line starts a new top-level entry.
            if (indent > 0)
            {
                i++;
                continue;
            }

            // A top-level line with no colon carries no key and is ignored.
            var colonIndex = line.IndexOf(':');
            if (colonIndex < 0)
            {
                i++;
                continue;
            }

            // The split is at the first colon, so "description: Use for: X" gives the value "Use
            // for: X". The raw key keeps the author's spelling for UnknownKeys, and the normalized
            // key is used for matching.
            var key = line[..colonIndex].Trim();
            var normalizedKey = NormalizeKey(key);
            var value = line[(colonIndex + 1)..].Trim();

            // An empty value means the entry's content is in the indented block that follows.
            if (string.IsNullOrEmpty(value))
            {
                // Each block reader starts at the first line beneath the key and stops on the line
                // after its block.
                i++; // move past the key line, then read the block beneath it

                if (normalizedKey == "keywords")
                {
                    manifest.Keywords = ParseStringList(lines, ref i);
                    claimedKeys.Add(normalizedKey);
                    continue;
                }

                if (normalizedKey == "permissions")
                {
                    manifest.Permissions = ParseStringList(lines, ref i);
                    claimedKeys.Add(normalizedKey);
                    continue;
                }

                if (normalizedKey == "functions")
                {
                    manifest.Functions = ParseFunctions(lines, ref i);
                    claimedKeys.Add(normalizedKey);
                    continue;
                }

                // https://agentskills.io/specification: allowed-tools is a space-separated scalar,
                // but authors do write the block-sequence spelling. Reading the block keeps that
                // list from being mistaken for a bundle of author-defined metadata.
                if (normalizedKey == "allowed-tools")
                {
                    manifest.AllowedTools = ParseStringList(lines, ref i);
                    claimedKeys.Add(normalizedKey);
                    continue;
                }

                if (normalizedKey == "metadata")
                {
                    // The indexer overwrites, so a repeated child key, or a second metadata block,
                    // replaces earlier values instead of failing.
                    foreach (var entry in ParseStringMap(lines, ref i))
                    {
                        manifest.Metadata[entry.Key] = entry.Value;
                    }
                }
                else
                {
                    // An unrecognized block key is recorded with its original spelling, and its
                    // whole indented block is skipped so none of its lines are read as top-level
                    // keys.
                    manifest.UnknownKeys.Add(key);
                    SkipBlock(lines, ref i);
                    continue;
                }

                claimedKeys.Add(normalizedKey);
                continue;
            }

            // Quotes are removed before any value is stored, so name: "calendar" and name:
            // calendar give the same name.
            value = UnquoteYaml(value);

            switch (normalizedKey)
            {
                case "name":
                    manifest.Name = value;
                    break;
                case "description":
                    manifest.Description = value;
                    break;
                case "version":
                    manifest.Version = value;
                    break;
                case "category":
                    manifest.Category = value;
                    break;
                case "trust_level":
                    manifest.TrustLevel = value;
                    break;
                case "function_type":
                    manifest.FunctionType = value;
                    break;
                // https://agentskills.io/specification lists license and compatibility as
                // top-level fields. Reading them at the top level (rather than leaving them in
                // Metadata) is what lets the store show a license and lets the validator check a
                // field the specification says is capped at 500 characters.
                case "license":
                    manifest.License = value;
                    break;
                case "compatibility":
                    manifest.Compatibility = value;
                    break;
                // The specification's single-string, space-separated form.
                case "allowed-tools":
                    manifest.AllowedTools = SplitSpaceSeparated(value);
                    break;
                case "temperature":
                    // The invariant culture makes "0.7" parse as 0.7 on any machine, and
                    // AllowThousands lets "1,000" parse as 1000. A value that does not parse
                    // leaves Temperature unchanged and adds no diagnostic.
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var temperature))
                    {
                        manifest.Temperature = temperature;
                    }
                    break;
                case "max_tokens":
                    // A non-numeric value, or a number beyond int's range, makes TryParse fail,
                    // and MaxTokens keeps its earlier value.
                    if (int.TryParse(value, out var maxTokens))
                    {
                        manifest.MaxTokens = maxTokens;
                    }
                    break;
                default:
                    // Not in the specification and not understood by Lanverel. Kept (and named by
                    // the validator) rather than dropped, so an author sees their portable skill is
                    // carrying a value that other agents will not act on.
                    manifest.UnknownKeys.Add(key);
                    break;
            }

            // The key counts as explicit even when its value failed to parse, which still stops
            // metadata from supplying it.
            claimedKeys.Add(normalizedKey);

            i++;
        }

        // These run after the whole frontmatter is read, so a top-level key written below the
        // metadata block still takes priority over it.
        ApplyMetadataExtensions(manifest, claimedKeys);
        NoteUnrecognizedPermissions(manifest);
    }

    /// <summary>
    /// Flags any requested permission that does not name a real <see cref="Models.SkillPermission"/>.
    /// Such an entry grants nothing, and carrying it on would mislead both the author and the
    /// person installing the skill about what the skill can do.
    /// </summary>
    private static void NoteUnrecognizedPermissions(SkillManifest manifest)
    {
        foreach (var requested in manifest.Permissions)
        {
            // A null from the mapping is what marks an entry as unrecognized. Each occurrence is
            // reported, so a duplicated bad entry gives two diagnostics. The validator turns each
            // one into a Warning.
            if (FileBasedSkill.TryMapPermission(requested) is null)
            {
                manifest.Diagnostics.Add(new SkillManifestDiagnostic(
                    "permissions",
                    $"Permission '{requested}' is not a recognized permission id and grants nothing; it will be ignored."));
            }
        }
    }

    /// <summary>
    /// Author-defined keys under <c>metadata:</c> that spell a Lanverel field are honored as a
    /// fallback only. A dedicated top-level key always beats the same idea under metadata, which is
    /// what lets a store preserve unknown keys for other agents without ever overriding a value the
    /// author set properly.
    /// </summary>
    private static void ApplyMetadataExtensions(SkillManifest manifest, HashSet<string> explicitKeys)
    {
        if (manifest.Metadata.Count == 0)
        {
            return;
        }

        // Metadata keys are normalized the same way as top-level keys, so "max-tokens" under
        // metadata fills MaxTokens. Blank values and keys already set at top level are skipped.
        // Keys not listed in the switch stay only in Metadata.
        foreach (var (rawKey, rawValue) in manifest.Metadata)
        {
            var key = NormalizeKey(rawKey);
            if (explicitKeys.Contains(key) || string.IsNullOrWhiteSpace(rawValue))
            {
                continue;
            }

            switch (key)
            {
                case "version":
                    manifest.Version = rawValue;
                    break;
                case "category":
                    manifest.Category = rawValue;
                    break;
                case "trust_level":
                    manifest.TrustLevel = rawValue;
                    break;
                case "function_type":
                    manifest.FunctionType = rawValue;
                    break;
                case "keywords":
                    // Commas become spaces before splitting, so "a, b c" gives [a, b, c].
                    manifest.Keywords = SplitSpaceSeparated(rawValue.Replace(',', ' '));
                    break;
                case "temperature":
                    if (float.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var temperature))
                    {
                        manifest.Temperature = temperature;
                    }
                    break;
                case "max_tokens":
                    if (int.TryParse(rawValue, out var maxTokens))
                    {
                        manifest.MaxTokens = maxTokens;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The key is lowercased and alternate spellings map to one form; for example "Max-Tokens"
    /// becomes "max_tokens". Every other key passes through lowercased.
    /// </summary>
    private static string NormalizeKey(string rawKey)
    {
        var key = rawKey.Trim().ToLowerInvariant();
        return key switch
        {
            "allowed_tools" => "allowed-tools",
            "trust-level" => "trust_level",
            "function-type" => "function_type",
            "max-tokens" => "max_tokens",
            _ => key,
        };
    }

    /// <summary>
    /// Splits a space-separated string into its non-empty, unquoted entries. This is the
    /// specification's representation for <c>allowed-tools</c>; <c>keywords</c> read out of
    /// <c>metadata</c> are split the same way.
    /// </summary>
    private static List<string> SplitSpaceSeparated(string value)
        => value
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(UnquoteYaml)
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .ToList();

    /// <summary>
    /// Reads an indented <c>key: value</c> block as string-to-string pairs. It stops at the next
    /// non-indented line.
    /// </summary>
    private static Dictionary<string, string> ParseStringMap(List<string> lines, ref int i)
    {
        // Keys compare without regard to case, so "Author" and "author" are one entry, and the
        // later line wins.
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        while (i < lines.Count)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            // A non-blank line with no indent ends the map, and i stays on it for the top-level
            // loop. A comment at column zero therefore also ends the map.
            if (GetIndent(line) == 0)
            {
                break;
            }

            var trimmed = line.TrimStart();

            if (trimmed.StartsWith('#'))
            {
                i++;
                continue;
            }

            var colon = trimmed.IndexOf(':');
            // A line with no colon, or one that starts with a colon, adds nothing. Indented lines
            // of any depth are read as flat pairs, so a deeper nested map is flattened into this
            // one.
            if (colon > 0)
            {
                var childKey = trimmed[..colon].Trim();
                var childValue = UnquoteYaml(trimmed[(colon + 1)..].Trim());
                if (!string.IsNullOrWhiteSpace(childKey))
                {
                    entries[childKey] = childValue;
                }
            }

            i++;
        }

        return entries;
    }

    /// <summary>
    /// The first dash item sets the list's indent. The list ends at the first non-dash line or at a
    /// dash at another indent, and i stays there. Items written flush left, as in "keywords:\n-
    /// a\n- b", also work because the indent may be zero.
    /// </summary>
    private static List<string> ParseStringList(List<string> lines, ref int i)
    {
        var list = new List<string>();
        int? blockIndent = null;

        while (i < lines.Count)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            var trimmed = line.TrimStart();
            var indent = GetIndent(line);

            // A comment line does not end the list. Left uncovered, it would stop the loop the way
            // a non-list key does, silently dropping any entries written after it.
            if (trimmed.StartsWith('#') && indent > 0)
            {
                i++;
                continue;
            }

            if (!trimmed.StartsWith('-'))
            {
                break;
            }

            if ((blockIndent ??= indent) != indent)
            {
                break; // A list entry at a different indent belongs to something else
            }
            // The dash need not be followed by a space, so "-a" gives "a". An item that is empty
            // after trimming is dropped.
            var item = trimmed[1..].Trim();

            if (!string.IsNullOrEmpty(item))
            {
                list.Add(UnquoteYaml(item));
            }

            i++;
        }

        return list;
    }

    /// <summary>
    /// Reads function entries until a line with no indent. Each "- " line starts a function, and
    /// text after the dash is read as its first property.
    /// </summary>
    private static List<SkillManifestFunction> ParseFunctions(List<string> lines, ref int i)
    {
        var functions = new List<SkillManifestFunction>();

        while (i < lines.Count)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            var indent = GetIndent(line);
            if (indent == 0)
            {
                break; // Back to top-level key
            }

            var trimmed = line.TrimStart();

            if (trimmed.StartsWith("- "))
            {
                var func = new SkillManifestFunction();
                var funcLine = trimmed[2..].Trim();

                if (!string.IsNullOrEmpty(funcLine))
                {
                    ParseFunctionProperty(funcLine, func);
                }

                i++;
                // For a dash at indent 2, properties are expected at 4. A "parameters:" line at
                // indent 4 passes 6 as the required indent for its items.
                var funcIndent = indent + 2;

                while (i < lines.Count)
                {
                    var propLine = lines[i];
                    if (string.IsNullOrWhiteSpace(propLine))
                    {
                        i++;
                        continue;
                    }

                    var propIndent = GetIndent(propLine);
                    // In effect a function ends at the first non-blank line indented no deeper
                    // than its dash. That covers both the next sibling "- " entry and the return
                    // to top level.
                    if (propIndent < funcIndent && (propLine.TrimStart().StartsWith("- ") && propIndent == indent || propIndent <= indent))
                    {
                        break;
                    }

                    var propTrimmed = propLine.TrimStart();
                    // The match is case-sensitive, and anything after "parameters:" on the same
                    // line is ignored. Parameter items indented less than two columns beyond that
                    // line end the list at once, leaving it empty.
                    if (propTrimmed.StartsWith("parameters:"))
                    {
                        i++;
                        func.Parameters = ParseParameters(lines, ref i, propIndent + 2);
                    }
                    else
                    {
                        ParseFunctionProperty(propTrimmed, func);
                        i++;
                    }
                }

                functions.Add(func);
            }
            else
            {
                // An indented line that is not a function entry is passed over.
                i++;
            }
        }

        return functions;
    }

    /// <summary>
    /// Only name, description and return_type are kept. Any other key here is dropped without being
    /// recorded in UnknownKeys.
    /// </summary>
    private static void ParseFunctionProperty(string propText, SkillManifestFunction func)
    {
        var colonIndex = propText.IndexOf(':');
        if (colonIndex < 0)
        {
            return;
        }

        var key = propText[..colonIndex].Trim().ToLowerInvariant();
        var value = UnquoteYaml(propText[(colonIndex + 1)..].Trim());

        switch (key)
        {
            case "name":
                func.Name = value;
                break;
            case "description":
                func.Description = value;
                break;
            case "return_type":
                func.ReturnType = value;
                break;
        }
    }

    /// <summary>
    /// Stops at the first non-blank line indented less than expectedIndent. Each parameter ends at
    /// the first line indented no deeper than its own dash.
    /// </summary>
    private static List<SkillManifestParameter> ParseParameters(List<string> lines, ref int i, int expectedIndent)
    {
        var parameters = new List<SkillManifestParameter>();

        while (i < lines.Count)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            var indent = GetIndent(line);
            if (indent < expectedIndent)
            {
                break;
            }

            var trimmed = line.TrimStart();

            if (trimmed.StartsWith("- "))
            {
                var param = new SkillManifestParameter();
                var paramLine = trimmed[2..].Trim();

                if (!string.IsNullOrEmpty(paramLine))
                {
                    ParseParameterProperty(paramLine, param);
                }

                i++;

                while (i < lines.Count)
                {
                    var propLine = lines[i];
                    if (string.IsNullOrWhiteSpace(propLine))
                    {
                        i++;
                        continue;
                    }

                    var propIndent = GetIndent(propLine);
                    if (propIndent <= indent)
                    {
                        break;
                    }

                    var propTrimmed = propLine.TrimStart();
                    // A list property with nothing after its colon reads a dash list at least two
                    // columns deeper. A list property with an inline value goes to
                    // ParseParameterProperty instead.
                    if (TryGetParameterListProperty(propTrimmed, out var listProperty) && string.IsNullOrWhiteSpace(GetPropertyValue(propTrimmed)))
                    {
                        i++;
                        var nestedValues = ParseNestedStringList(lines, ref i, propIndent + 2);
                        SetParameterListProperty(param, listProperty, nestedValues);
                    }
                    else
                    {
                        ParseParameterProperty(propTrimmed, param);
                        i++;
                    }
                }

                parameters.Add(param);
            }
            else
            {
                i++;
            }
        }

        return parameters;
    }

    /// <summary>
    /// For the two list keys the raw text is used, not the unquoted text, so brackets and quotes on
    /// each item are handled by ParseInlineStringList. For example, [a, "b"] gives [a, b].
    /// </summary>
    private static void ParseParameterProperty(string propText, SkillManifestParameter param)
    {
        var colonIndex = propText.IndexOf(':');
        if (colonIndex < 0)
        {
            return;
        }

        var key = NormalizeParameterKey(propText[..colonIndex]);
        var rawValue = propText[(colonIndex + 1)..].Trim();
        var value = UnquoteYaml(rawValue);

        switch (key)
        {
            case "name":
                param.Name = value;
                break;
            case "type":
                param.Type = value;
                break;
            case "description":
                param.Description = value;
                break;
            case "required":
                // Only "true", in any case, sets Required; "yes" or "1" set it to false.
                param.Required = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                break;
            case "default":
            case "default_value":
                param.DefaultValue = value;
                break;
            case "valid_values":
                param.ValidValues = ParseInlineStringList(rawValue);
                break;
            case "options_source":
                param.OptionsSource = value;
                break;
            case "depends_on":
                param.DependsOn = ParseInlineStringList(rawValue);
                break;
        }
    }

    /// <summary>
    /// Returns true only for valid_values and depends_on, in either spelling. The out value is ""
    /// when the text has no colon.
    /// </summary>
    private static bool TryGetParameterListProperty(string propText, out string property)
    {
        var colonIndex = propText.IndexOf(':');
        property = colonIndex >= 0 ? NormalizeParameterKey(propText[..colonIndex]) : "";
        return property is "valid_values" or "depends_on";
    }

    /// <summary>
    /// Returns the trimmed text after the first colon. It tells "valid_values:" on its own, a
    /// block, from "valid_values: [a]", inline.
    /// </summary>
    private static string GetPropertyValue(string propText)
    {
        var colonIndex = propText.IndexOf(':');
        return colonIndex >= 0 ? propText[(colonIndex + 1)..].Trim() : "";
    }

    /// <summary>
    /// Maps the hyphenated spellings of three parameter keys to their underscore forms; other keys
    /// are only trimmed and lowercased.
    /// </summary>
    private static string NormalizeParameterKey(string rawKey)
    {
        var key = rawKey.Trim().ToLowerInvariant();
        return key switch
        {
            "valid-values" => "valid_values",
            "options-source" => "options_source",
            "depends-on" => "depends_on",
            _ => key,
        };
    }

    /// <summary>
    /// Replaces the whole list instead of appending. Any other property name is ignored.
    /// </summary>
    private static void SetParameterListProperty(SkillManifestParameter parameter, string property, List<string> values)
    {
        switch (property)
        {
            case "valid_values":
                parameter.ValidValues = values;
                break;
            case "depends_on":
                parameter.DependsOn = values;
                break;
        }
    }

    /// <summary>
    /// Brackets are removed only when both are present. "[]" and blank text give an empty list, and
    /// an unbracketed "a, b" is also split.
    /// </summary>
    private static List<string> ParseInlineStringList(string rawValue)
    {
        var value = rawValue.Trim();
        if (value.StartsWith('[') && value.EndsWith(']'))
        {
            value = value[1..^1];
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        return value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(UnquoteYaml)
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .ToList();
    }

    /// <summary>
    /// Unlike ParseStringList, this requires "- " with a space. It stops without consuming the
    /// first shallower or non-dash line, so the parameter loop that called it reads that line next.
    /// </summary>
    private static List<string> ParseNestedStringList(List<string> lines, ref int i, int expectedIndent)
    {
        var results = new List<string>();

        while (i < lines.Count)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            var indent = GetIndent(line);
            var trimmed = line.TrimStart();
            if (indent < expectedIndent || !trimmed.StartsWith("- ", StringComparison.Ordinal))
            {
                break;
            }

            var value = trimmed[2..].Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                results.Add(UnquoteYaml(value));
            }

            i++;
        }

        return results;
    }

    /// <summary>
    /// Moves i to the next non-blank line with no indent, or to the end, passing over blank lines
    /// inside the block.
    /// </summary>
    private static void SkipBlock(List<string> lines, ref int i)
    {
        while (i < lines.Count)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            if (GetIndent(line) == 0)
            {
                break;
            }

            i++;
        }
    }

    /// <summary>
    /// A tab counts as two columns, so "\t- a" and "  - a" are at the same depth. Counting stops at
    /// the first other character.
    /// </summary>
    private static int GetIndent(string line)
    {
        var count = 0;
        foreach (var c in line)
        {
            if (c == ' ') count++;
            else if (c == '\t') count += 2;
            else break;
        }
        return count;
    }

    /// <summary>
    /// Unwraps a quoted YAML scalar. Without this, every value on disk keeps its quote characters
    /// and a skill named <c>"calendar"</c> could never be the one named <c>calendar</c>.
    ///
    /// Escapes are resolved as well. In a double-quoted scalar a backslash, double quote, slash,
    /// <c>\n</c>, <c>\t</c> and <c>\r</c> are resolved. Unknown escapes are left exactly as
    /// written rather than guessed at.
    /// </summary>
    internal static string UnquoteYaml(string value)
    {
        // Text shorter than two characters is returned as is, so a lone quote character survives.
        if (value.Length < 2)
        {
            return value;
        }

        // For example, 'it''s' becomes it's.
        if (value[0] == '\'' && value[^1] == '\'')
        {
            // Inside single quotes the only escape is a doubled quote character.
            return value[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        // A value whose quotes do not match at both ends, such as 'abc", is returned unchanged.
        if (value[0] != '"' || value[^1] != '"')
        {
            return value;
        }

        var inner = value[1..^1];
        if (!inner.Contains('\\'))
        {
            return inner;
        }

        var result = new StringBuilder(inner.Length);
        for (var i = 0; i < inner.Length; i++)
        {
            var c = inner[i];
            // A backslash as the last character has nothing to escape and is copied as written.
            if (c != '\\' || i + 1 >= inner.Length)
            {
                result.Append(c);
                continue;
            }

            var resolved = inner[i + 1] switch
            {
                '\\' => '\\',
                '"' => '"',
                '/' => '/',
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                _ => (char?)null,
            };

            if (resolved is { } escaped)
            {
                result.Append(escaped);
                // Skipping the escaped character keeps it from being read again. For example, the
                // inner text \\n gives a backslash followed by n, not a newline.
                i++; // consume the escaped character as well
            }
            else
            {
                // For an unknown escape such as \x, only the backslash is added here. The x is
                // added on the next pass, so the text stays \x.
                result.Append(c);
            }
        }

        return result.ToString();
    }
}
