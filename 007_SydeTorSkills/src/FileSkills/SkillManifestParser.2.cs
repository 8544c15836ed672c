/*
 * Turns SKILL.md text into a SkillManifest. Parse splits a leading "---" frontmatter block from
 * the markdown body, keeps the trimmed body as the instructions, and walks the frontmatter line by
 * line. Unindented "key: value" lines set fields directly. A key with an empty value starts a
 * block, which a helper (list, map, functions or skip) reads by moving a line index passed by ref,
 * stopping at the next unindented line. After that walk, metadata entries fill fields that no
 * explicit key set, and a manifest with no functions gets a default one. The file entry points
 * read from disk and record the absolute source path.
 */
using System.Globalization;

namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// Parses SKILL.md files with YAML frontmatter into SkillManifest.
    ///
    /// Supports a YAML subset covering the Agent Skills specification:
    ///
    ///   - Scalar key-value pairs (name, description, allowed-tools, license, compatibility)
    ///   - List values ("allowed-tools" as space-delimited values also accepted)
    ///   - Nested mappings (metadata)
    ///   - Functions section (custom extension — NOT part of the Agent Skills
    ///     specification)
    ///
    /// Unknown top-level keys are retained in SkillManifest.UnknownKeys and
    /// surfaced as a validation warning rather than discarded — a future
    /// specification version adding a key must not be silently lost by an
    /// older loader. Author-specific values belong under metadata.
    ///
    /// The rest of the markdown body becomes SkillManifest.Instructions.
    /// </summary>
    public static class SkillManifestParser
    {
        /// <summary>
        /// Parses a SKILL.md file from disk.
        /// </summary>
        public static SkillManifest ParseFile(string filePath)
        {
            // The whole file is parsed before SourcePath is set, so SourcePath is never visible
            // during parsing. GetFullPath resolves a relative path such as "skills/x/SKILL.md"
            // against the current directory.
            var content = File.ReadAllText(filePath);
            var manifest = Parse(content);
            manifest.SourcePath = Path.GetFullPath(filePath);
            return manifest;
        }

        /// <summary>
        /// Parses a SKILL.md file from disk asynchronously.
        /// </summary>
        public static async Task<SkillManifest> ParseFileAsync(string filePath, CancellationToken ct = default)
        {
            // Only the read observes the cancellation token; the parse that follows is synchronous
            // and cannot be cancelled.
            var content = await File.ReadAllTextAsync(filePath, ct);
            var manifest = Parse(content);
            manifest.SourcePath = Path.GetFullPath(filePath);
            return manifest;
        }

        /// <summary>
        /// Parses SKILL.md content into a manifest.
        /// </summary>
        public static SkillManifest Parse(string content)
        {
            var manifest = new SkillManifest();

            // Extract frontmatter between --- delimiters
            var (frontmatter, body) = ExtractFrontmatter(content);

            // With no recognised frontmatter, the whole input, including any dashes, becomes the
            // instructions.
            manifest.Instructions = body.Trim();

            // Empty or whitespace-only frontmatter leaves every field at its SkillManifest
            // default, apart from the fallback function added below.
            if (!string.IsNullOrWhiteSpace(frontmatter))
                ParseFrontmatter(frontmatter, manifest);

            // If no functions were declared, create a default one from the manifest
            if (manifest.Functions.Count == 0)
            {
                // The fallback runs after the frontmatter so it can copy the parsed description.
                // It also runs when a "functions:" block held no "- " items, because that block
                // yields an empty list.
                manifest.Functions.Add(new SkillManifestFunction
                {
                    Name = "Execute",
                    Description = manifest.Description,
                    ReturnType = "string",
                    Parameters =
                    [
                        new() { Name = "input", Type = "string", Description = "The input to process", Required = true }
                    ]
                });
            }

            return manifest;
        }

        /// <summary>
        /// Leading whitespace before the opening "---" is ignored. The first "\n---" after it
        /// closes the block, so a line such as "----" also closes it. For example, "---\nname:
        /// x\n---\nBody" gives frontmatter "name: x" and body "Body". Anything after the dashes on
        /// the closing line is discarded.
        /// </summary>
        private static (string frontmatter, string body) ExtractFrontmatter(string content)
        {
            var trimmed = content.TrimStart();
            if (!trimmed.StartsWith("---"))
                return ("", content);

            // The search starts at index 3 so that the opening delimiter's own dashes cannot
            // match.
            var endIdx = trimmed.IndexOf("\n---", 3, StringComparison.Ordinal);
            if (endIdx < 0)
                return ("", content);

            var frontmatter = trimmed[3..endIdx].Trim();
            var bodyStart = endIdx + 4; // skip \n---
            var newlineAfter = trimmed.IndexOf('\n', bodyStart);
            // When the closing delimiter is the last line and has no newline after it, the body is
            // empty.
            var body = newlineAfter >= 0 ? trimmed[(newlineAfter + 1)..] : "";

            return (frontmatter, body);
        }

        /// <summary>
        /// Only unindented lines are read as keys here. Indented lines that no block helper
        /// consumed are passed over, as are blank lines, "#" comment lines and lines without a
        /// colon.
        /// </summary>
        private static void ParseFrontmatter(string yaml, SkillManifest manifest)
        {
            var lines = yaml.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var i = 0;
            // Holds normalized keys that were set directly, so ApplyMetadataExtensions never
            // overrides them.
            var explicitKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (i < lines.Count)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
                {
                    i++;
                    continue;
                }

                var indent = GetIndent(line);
                if (indent > 0)
                {
                    i++;
                    continue;
                }

                var colonIdx = line.IndexOf(':');
                if (colonIdx < 0)
                {
                    i++;
                    continue;
                }

                // The line is split at its first colon, so "description: a: b" yields the value
                // "a: b".
                var rawKey = line[..colonIdx].Trim();
                var key = NormalizeKey(rawKey);
                var value = line[(colonIdx + 1)..].Trim();

                // An empty value means a block follows. i is moved past the key line first so each
                // helper starts on the first child line. A helper returns with i on the next
                // unindented line, and the continue below skips the i++ so that line is read next.
                if (string.IsNullOrEmpty(value))
                {
                    i++;
                    switch (key)
                    {
                        case "keywords":
                            manifest.Keywords = ParseStringList(lines, ref i);
                            explicitKeys.Add(key);
                            break;
                        case "permissions":
                            manifest.Permissions = ParseStringList(lines, ref i);
                            explicitKeys.Add(key);
                            break;
                        case "functions":
                            // This replaces the whole function list. An empty result triggers the
                            // default Execute function in Parse.
                            manifest.Functions = ParseFunctions(lines, ref i);
                            explicitKeys.Add(key);
                            break;
                        case "allowed-tools":
                            manifest.AllowedTools = ParseStringList(lines, ref i);
                            explicitKeys.Add(key);
                            break;
                        case "metadata":
                            // Keep every explicit pair — downstream code reads
                            // well-known keys from Metadata.
                            foreach (var kvp in ParseStringMap(lines, ref i))
                                manifest.Metadata[kvp.Key] = kvp.Value;
                            explicitKeys.Add(key);
                            break;
                        default:
                            // The unknown key is kept in its raw spelling, and its indented block
                            // is discarded so its children are not mistaken for top-level keys.
                            manifest.UnknownKeys.Add(rawKey);
                            SkipBlock(lines, ref i);
                            break;
                    }
                    continue;
                }

                // Strips one pair of outer quotes, so name: "pdf-tools" stores pdf-tools.
                value = UnquoteYaml(value);

                // Each case only assigns, so when a scalar key repeats, the later value wins.
                switch (key)
                {
                    case "name":
                        manifest.Name = value;
                        break;
                    case "description":
                        manifest.Description = value;
                        break;
                    case "allowed-tools":
                        // String form accepts space-delimited values per the spec.
                        manifest.AllowedTools = SplitAllowedTools(value);
                        break;
                    case "license":
                        manifest.License = value;
                        break;
                    case "compatibility":
                        manifest.Compatibility = value;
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
                    case "temperature":
                        // A value that does not parse leaves Temperature unchanged. The key is
                        // still recorded as explicit below, so a metadata temperature cannot
                        // replace it.
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var temp))
                            manifest.Temperature = temp;
                        break;
                    case "max_tokens":
                        if (int.TryParse(value, out var mt))
                            manifest.MaxTokens = mt;
                        break;
                    default:
                        manifest.UnknownKeys.Add(rawKey);
                        break;
                }

                // This runs for unknown scalar keys too. A scalar "keywords: a b" therefore lands
                // in UnknownKeys and also blocks the keywords promotion from metadata.
                explicitKeys.Add(key);
                i++;
            }

            // This runs once, after every line has been read, so the position of metadata relative
            // to explicit keys does not matter.
            ApplyMetadataExtensions(manifest, explicitKeys);
        }

        /// <summary>
        /// Per the specification: "clients may interpret arbitrary custom
        /// values from Metadata."
        /// </summary>
        /// <remarks>
        /// Runtime feature fields may be carried under metadata instead of as
        /// explicit scalars. Only canonical keys are promoted, and only when
        /// no explicit frontmatter key already set the field.
        /// </remarks>
        private static void ApplyMetadataExtensions(SkillManifest manifest, HashSet<string> explicitKeys)
        {
            if (manifest.Metadata.Count == 0)
                return;

            foreach (var (rawKey, value) in manifest.Metadata)
            {
                // Metadata keys go through the same normalization as explicit keys, so
                // "trust-level" under metadata matches an explicit "trust_level". Name,
                // description and the list fields other than keywords are never promoted.
                var key = NormalizeKey(rawKey);
                if (explicitKeys.Contains(key) || string.IsNullOrWhiteSpace(value))
                    continue;

                switch (key)
                {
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
                    case "keywords":
                        // Commas and whitespace both separate entries. For example, "pdf, forms"
                        // becomes "pdf  forms" and then ["pdf", "forms"].
                        manifest.Keywords = SplitAllowedTools(value.Replace(',', ' '));
                        break;
                    case "temperature":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var temp))
                            manifest.Temperature = temp;
                        break;
                    case "max_tokens":
                        if (int.TryParse(value, out var maxTokens))
                            manifest.MaxTokens = maxTokens;
                        break;
                }
            }
        }

        /// <summary>
        /// Normalizes an incoming frontmatter key to its canonical form so
        /// hyphenated and underscored spellings are interchangeable for the
        /// keys SwarmMarshal defines.
        /// </summary>
        private static string NormalizeKey(string rawKey)
        {
            // Keys are trimmed and lowercased before four aliases are mapped, so "Trust-Level"
            // becomes "trust_level" and "Name" matches "name". allowed-tools keeps its hyphen,
            // while the other three canonical forms use underscores.
            return rawKey.Trim().ToLowerInvariant() switch
            {
                "allowed_tools" => "allowed-tools",
                "trust-level" => "trust_level",
                "function-type" => "function_type",
                "max-tokens" => "max_tokens",
                var key => key,
            };
        }

        /// <summary>
        /// Each token is unquoted separately, so "'Read' Write" gives ["Read", "Write"]. A token
        /// that was only a pair of quotes becomes empty and is dropped.
        /// </summary>
        private static List<string> SplitAllowedTools(string value) =>
            value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(UnquoteYaml)
                .Where(entry => !string.IsNullOrWhiteSpace(entry))
                .ToList();

        /// <summary>
        /// Reads an indented "key: value" mapping (e.g. metadata). Stops at the
        /// first non-blank line without leading whitespace.
        /// </summary>
        private static Dictionary<string, string> ParseStringMap(List<string> lines, ref int i)
        {
            // Keys compare without regard to case, so "Author" and "author" collide, and the later
            // line wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            while (i < lines.Count)
            {
                var line = lines[i];

                if (string.IsNullOrWhiteSpace(line))
                {
                    i++;
                    continue;
                }

                // Depth is not tracked, so nested lines flatten into one map. For example, "  a:"
                // followed by "    b: 1" yields a="" and b="1".
                if (GetIndent(line) == 0)
                    break;

                var trimmed = line.TrimStart();
                if (trimmed.StartsWith('#'))
                {
                    i++;
                    continue;
                }

                var colonIdx = trimmed.IndexOf(':');
                // A colon at position 0 gives an empty key, and such lines are ignored, as are
                // lines with no colon.
                if (colonIdx > 0)
                {
                    var key = trimmed[..colonIdx].Trim();
                    var value = UnquoteYaml(trimmed[(colonIdx + 1)..].Trim());
                    if (!string.IsNullOrWhiteSpace(key))
                        map[key] = value;
                }
                i++;
            }

            return map;
        }

        /// <summary>
        /// Parses a YAML sequence ("- item" lines). Stops at the first
        /// non-blank line that is not a sequence item.
        /// </summary>
        private static List<string> ParseStringList(List<string> lines, ref int i)
        {
            var list = new List<string>();
            while (i < lines.Count)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) { i++; continue; }
                var trimmed = line.TrimStart();
                // An indented line only needs a leading dash, so "  -x" yields "x". At column 0
                // the line must be "- ..." or a bare "-". Any other line, including a comment or
                // an indented "key: v", ends the list without being consumed.
                if (!trimmed.StartsWith('-') || (GetIndent(line) == 0 && !trimmed.StartsWith("- ") && trimmed != "-"))
                    break;
                var val = trimmed[1..].Trim();
                // A bare "-" item adds nothing, but reading still moves past it.
                if (!string.IsNullOrEmpty(val))
                    list.Add(UnquoteYaml(val));
                i++;
            }
            return list;
        }

        /// <summary>
        /// Each "- " line at any indent above zero starts a function, and the rest of that line may
        /// hold its first property, as in "- name: x". Later property lines belong to that function
        /// until a line is indented no deeper than the dash.
        /// </summary>
        private static List<SkillManifestFunction> ParseFunctions(List<string> lines, ref int i)
        {
            var functions = new List<SkillManifestFunction>();

            while (i < lines.Count)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

                var indent = GetIndent(line);
                if (indent == 0) break;

                var trimmed = line.TrimStart();

                if (trimmed.StartsWith("- "))
                {
                    var func = new SkillManifestFunction();
                    var propText = trimmed[2..].Trim();
                    if (!string.IsNullOrEmpty(propText))
                        ParseFunctionProperty(propText, func);

                    i++;
                    var baseIndent = indent + 2;

                    while (i < lines.Count)
                    {
                        var propLine = lines[i];
                        if (string.IsNullOrWhiteSpace(propLine)) { i++; continue; }

                        var propIndent = GetIndent(propLine);
                        // Because a line with propIndent equal to indent also satisfies propIndent
                        // <= indent, the test reduces to propIndent <= indent. With the dash at 2,
                        // lines at 3 or 4 are read as properties, and "  - name: y" at 2 starts
                        // the next function.
                        if (propIndent < baseIndent && (propLine.TrimStart().StartsWith("- ") && propIndent == indent || propIndent <= indent))
                            break;

                        var propTrimmed = propLine.TrimStart();

                        if (propTrimmed.StartsWith("parameters:"))
                        {
                            i++;
                            // Parameter items must be indented at least two columns deeper than
                            // "parameters:". For example, a key at 4 expects items at 6 or more.
                            // The continue skips i++ because ParseParameters has already moved i.
                            func.Parameters = ParseParameters(lines, ref i, propIndent + 2);
                            continue;
                        }

                        ParseFunctionProperty(propTrimmed, func);
                        i++;
                    }

                    functions.Add(func);
                }
                else
                {
                    // Indented lines before the first "- " item are passed over.
                    i++;
                }
            }

            return functions;
        }

        private static void ParseFunctionProperty(string propText, SkillManifestFunction func)
        {
            var colonIdx = propText.IndexOf(':');
            if (colonIdx < 0) return;

            // The key is lowercased, and unrecognised keys are ignored. The split is at the first
            // colon, so a description may contain colons.
            var key = propText[..colonIdx].Trim().ToLowerInvariant();
            var value = UnquoteYaml(propText[(colonIdx + 1)..].Trim());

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

        private static List<SkillManifestParameter> ParseParameters(List<string> lines, ref int i, int expectedIndent)
        {
            var parameters = new List<SkillManifestParameter>();

            while (i < lines.Count)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

                var indent = GetIndent(line);
                // A line less indented than expectedIndent ends the list without being consumed,
                // and the caller's property loop then reads it or stops at it.
                if (indent < expectedIndent) break;

                var trimmed = line.TrimStart();

                if (trimmed.StartsWith("- "))
                {
                    var param = new SkillManifestParameter();
                    var propText = trimmed[2..].Trim();
                    if (!string.IsNullOrEmpty(propText))
                        ParseParameterProperty(propText, param);

                    i++;
                    while (i < lines.Count)
                    {
                        var propLine = lines[i];
                        if (string.IsNullOrWhiteSpace(propLine)) { i++; continue; }

                        var propIndent = GetIndent(propLine);
                        // Only lines deeper than the item's dash belong to it. A line at the
                        // dash's own indent either starts the next parameter or is skipped by the
                        // else branch.
                        if (propIndent <= indent) break;

                        ParseParameterProperty(propLine.TrimStart(), param);
                        i++;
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

        private static void ParseParameterProperty(string propText, SkillManifestParameter param)
        {
            var colonIdx = propText.IndexOf(':');
            if (colonIdx < 0) return;

            var key = propText[..colonIdx].Trim().ToLowerInvariant();
            var value = UnquoteYaml(propText[(colonIdx + 1)..].Trim());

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
                    // Only "true", in any case, sets Required; "yes" or "1" give false.
                    param.Required = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "default":
                // Both spellings write the same field, so the later one wins.
                case "default_value":
                    param.DefaultValue = value;
                    break;
            }
        }

        /// <summary>
        /// Consumes blank and indented lines and stops on the first unindented line, leaving it for
        /// the caller. An unindented "#" comment also stops it.
        /// </summary>
        private static void SkipBlock(List<string> lines, ref int i)
        {
            while (i < lines.Count)
            {
                var l = lines[i];
                if (string.IsNullOrWhiteSpace(l)) { i++; continue; }
                if (GetIndent(l) == 0) break;
                i++;
            }
        }

        /// <summary>
        /// A tab counts as two columns, so "\t- x" and "  - x" both measure 2. Any other character
        /// ends the count.
        /// </summary>
        private static int GetIndent(string line)
        {
            int count = 0;
            foreach (var c in line)
            {
                if (c == ' ') count++;
                else if (c == '\t') count += 2;
                else break;
            }
            return count;
        }

        /// <summary>
        /// Strips one layer of matching single or double YAML quotes.
        /// </summary>
        private static string UnquoteYaml(string value)
        {
            // Strings shorter than two characters are returned as they are, so a lone quote stays.
            // Only the outer pair is removed and inner escapes are not processed: "'it''s'" gives
            // "it''s", and mismatched quotes stay.
            if (value.Length < 2)
                return value;

            if ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\''))
                return value[1..^1];

            return value;
        }
    }
}
