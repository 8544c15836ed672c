using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Mcp.Core;

/// <summary>
/// A skill bridging one MCP tool.
///
/// Every discovered tool is exposed via <see cref="GetFunctions"/> as a single
/// skill function named "Invoke" whose parameters
/// are parsed from the tool's <c>inputSchema.properties</c> JSON Schema
/// (<c>name, type, description, required, default, enum</c>). At runtime the
/// coerced parameters are forwarded to the connector as the MCP tool arguments.
/// </summary>
public class McpBridgedSkill : SkillBase
{
    private readonly Guid _connectionId;
    private readonly McpToolInfo _toolInfo;
    private readonly IMcpConnectorManager _connectorManager;

    /// <summary>
    /// The local name of the connector this skill was discovered through.
    /// Appended to <see cref="Keywords"/> so capability queries can target a
    /// specific server, and prepended to <see cref="Name"/> as a
    /// <c>ConnectorName:ToolName</c> display prefix. <see langword="null"/> when
    /// the caller has no name to attach.
    /// </summary>
    private readonly string? _connectorName;

    /// <summary>
    /// Parsed once, on first use by GetFunctions or ExecuteAsync. A malformed schema then yields
    /// the same, possibly partial, result for the skill's lifetime.
    /// </summary>
    private readonly Lazy<ParsedSchema> _schema;

    public McpBridgedSkill(Guid connectionId, McpToolInfo toolInfo, IMcpConnectorManager connectorManager, string? connectorName = null)
    {
        _connectionId = connectionId;
        _toolInfo = toolInfo;
        _connectorManager = connectorManager;
        // Blank or whitespace-only names count as absent, so Name gets no prefix and Keywords no
        // extra entry.
        _connectorName = string.IsNullOrWhiteSpace(connectorName) ? null : connectorName.Trim();
        _schema = new Lazy<ParsedSchema>(() => ParseSchema(toolInfo.InputSchemaJson));
    }

    /// <summary>The MCP tool name this skill invokes (<see cref="McpToolInfo.Name"/>).</summary>
    public string ToolName => _toolInfo.Name;

    /// <summary>The configured local connector/backend name, or <see langword="null"/> when none was supplied.</summary>
    public string? ConnectorName => _connectorName;

    /// <summary>
    /// Stable capability id derived from the connection + tool name.
    ///
    /// The connection identifier is embedded in "N" form — the common case keeps the
    /// <c>mcp.{connectionId:N}.{toolName}</c> shape.
    ///
    /// <para>Tool names containing uppercase letters get a deterministic suffix:
    /// the first three bytes of the SHA-256 hash of the tool name, lower-case hex
    /// (<c>mcp.{connectionId:N}.{toolName}.{hash}</c>). Lowercase-only tool names
    /// keep the plain id.</para>
    /// </summary>
    public override string SkillId => BuildSkillId(_connectionId, _toolInfo.Name);

    public override string Name =>
        _connectorName is null ? _toolInfo.Name : $"{_connectorName}:{_toolInfo.Name}";

    public override string Description =>
        McpTextSanitizer.SanitizeDescription(_toolInfo.Description, 2048)
        ?? $"MCP tool: {_toolInfo.Name}";

    public override SkillCategory Category => SkillCategory.External;

    public override SkillTrustLevel TrustLevel => SkillTrustLevel.Trusted;

    public override IReadOnlyList<string> Keywords => _connectorName is null
        ? new[] { "mcp", "external", _toolInfo.Name }
        : new[] { "mcp", "external", _toolInfo.Name, _connectorName };

    public override IEnumerable<SkillFunction> GetFunctions()
    {
        // This is the only function. ExecuteAsync does not check functionName and only echoes it
        // into the result.
        yield return new SkillFunction
        {
            Name = "Invoke",
            Description = McpTextSanitizer.SanitizeDescription(_toolInfo.Description, 2048)
                ?? $"Invoke MCP tool '{_toolInfo.Name}'",
            Parameters = _schema.Value.Parameters,
            ReturnType = "string",
        };
    }

    public override async Task<SkillResult> ExecuteAsync(
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        // Timing covers argument coercion as well as the remote call.
        var sw = Stopwatch.StartNew();
        try
        {
            var args = CoerceArguments(context.Parameters, _schema.Value.TypeMap);
            var result = await _connectorManager.InvokeToolAsync(_connectionId, _toolInfo.Name, args, ct);
            sw.Stop();
            if (result.IsError)
            {
                // A tool-reported error becomes a failed result with the content as message,
                // although the call itself did not throw.
                return SkillResult.Fail(result.Content) with
                {
                    SkillId = SkillId,
                    FunctionName = functionName,
                    ExecutionTime = sw.Elapsed
                };
            }
            return SkillResult.Ok(result.Content, sw.Elapsed) with
            {
                SkillId = SkillId,
                FunctionName = functionName,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation the caller requested propagates. An OperationCanceledException while ct
            // is not cancelled falls through to the general catch and becomes a failed result.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The message is for display. The full exception text, including the stack trace, goes
            // in as detail.
            return SkillResult.Fail(ex.Message, ex.ToString()) with
            {
                SkillId = SkillId,
                FunctionName = functionName,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    internal static string BuildSkillId(Guid connectionId, string toolName)
    {
        var id = $"mcp.{connectionId:N}.{toolName}";
        // Only names with an uppercase letter get the suffix. "search" stays mcp.{N}.search, while
        // "Search" becomes mcp.{N}.Search plus a dot and six hex digits (three hash bytes). The
        // two therefore differ even after lowercasing.
        return toolName.Any(char.IsUpper) ? $"{id}.{ShortHash(toolName)}" : id;
    }

    // The first three bytes of a tool name's SHA-256 hash, lower-case hex.
    internal static string ShortHash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 3));

    /// <remarks>
    /// Coerces loosely-typed skill-parameter arguments to the primitive CLR types the
    /// upstream MCP server expects. Callers routinely hand <c>limit="8"</c> or
    /// <c>upload_now="true"</c> instead of a real number / boolean.
    /// Declared types come from the tool's <c>inputSchema.properties[*].type</c>
    /// (recorded by <see cref="ParseSchema"/> into <see cref="ParsedSchema.TypeMap"/>);
    /// a parameter whose native type is already correct, or whose string
    /// representation can't be converted, is forwarded unchanged rather than guessed.
    /// </remarks>
    internal static Dictionary<string, object?> CoerceArguments(
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, string> typeMap)
    {
        // Keys are ordinal, so a caller name differing in case from the schema property gets no
        // declared type and is forwarded unconverted.
        var coerced = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in parameters)
        {
            typeMap.TryGetValue(name, out var declared);
            coerced[name] = CoerceArgument(value, declared);
        }

        return coerced;
    }

    internal static object? CoerceArgument(object? value, string? declaredType)
    {
        // A JsonElement is a struct, so the string pattern below doesn't match it.
        // Unwrap it here: scalars preserved, nested objects/arrays turned into
        // native .NET graphs.
        if (value is JsonElement element)
        {
            // An element is returned right after unwrapping. The declared-type conversions below
            // apply only to plain strings.
            return UnwrapJsonElement(element);
        }

        // Non-string values, null, and names absent from the type map pass through untouched.
        if (value is not string text || declaredType is null)
        {
            return value;
        }

        switch (declaredType)
        {
            // Integral numbers written as decimals ("3.0") still match integer tools.
            case "integer":
                // "8" gives 8. "3.0" or "1e3" go through double to 3 and 1000. "3.5", or text that
                // parses as neither, is forwarded as the original string. The 9.2e18 bound keeps
                // the cast below long.MaxValue (about 9.223e18).
                return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    ? i
                    : double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var whole)
                        && Math.Floor(whole) == whole && Math.Abs(whole) < 9.2e18
                        ? (long)whole
                        : value;
            // Preserve the exact integer token first, since doubles lose digits
            // beyond 2^53.
            case "number":
                // Integer-looking text becomes a long, not a double, so "9007199254740993" keeps
                // its last digit. "2.5" becomes 2.5, and anything else is forwarded unchanged.
                return text.Trim() is var numText
                    && long.TryParse(numText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numLong)
                    ? numLong
                    : double.TryParse(numText, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                        ? d
                        : value;
            case "boolean":
                // bool.TryParse ignores case, so "True" converts, while "1" or "yes" stay strings.
                return bool.TryParse(text.Trim(), out var b) ? b : value;
            // A string for an array/object param is usually a double-encoded JSON
            // payload. Parse it and hand back a native .NET graph; an unparseable
            // or mismatching string is forwarded unchanged.
            case "array":
            case "object":
            {
                try
                {
                    // The parsed root must match the declared kind. "[1,2]" for an "object"
                    // parameter, or the text "null", is forwarded as the original string. Only
                    // JsonException is caught.
                    var node = JsonNode.Parse(text);
                    return declaredType == "array"
                        ? (node is JsonArray ? UnwrapJsonNode(node) : value)
                        : (node is JsonObject ? UnwrapJsonNode(node) : value);
                }
                catch (JsonException)
                {
                    return value;
                }
            }
            default:
                return value;
        }
    }

    /// <summary>
    /// Recursively unwraps a <see cref="JsonNode"/> tree into native .NET
    /// objects, preserving object/array structure as dictionaries and lists
    /// while flattening JsonValue leaves to their real string/number/bool CLR
    /// value instead of stringifying.
    /// </summary>
    internal static object? UnwrapJsonNode(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node is JsonValue value)
        {
            // Order matters: JSON strings return first, so "5" stays text. Integers come back as
            // long, and only fractional or out-of-long-range numbers fall to double.
            if (value.TryGetValue<string>(out var text)) return text;
            if (value.TryGetValue<bool>(out var flag)) return flag;
            if (value.TryGetValue<long>(out var integer)) return integer;
            if (value.TryGetValue<double>(out var number)) return number;
            return value.ToString();
        }

        if (node is JsonArray array)
        {
            return array.Select(UnwrapJsonNode).ToList();
        }

        if (node is JsonObject obj)
        {
            return obj.ToDictionary(kv => kv.Key, kv => UnwrapJsonNode(kv.Value), StringComparer.Ordinal);
        }

        return node.ToJsonString();
    }

    /// <summary>
    /// Unwraps a <see cref="JsonElement"/> — Undefined/Null → null, string,
    /// boolean, number (integer preferred) — and delegates object/array graphs
    /// to <see cref="UnwrapJsonNode"/> via the raw JSON text.
    /// </summary>
    private static object? UnwrapJsonElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number:
                // A token like 2.5, or an integer beyond long range, comes back as a double.
                return element.TryGetInt64(out var i) ? i : element.GetDouble();
            default:
                // Objects and arrays are re-parsed from raw text so they unwrap into the same
                // dictionary and list shapes CoerceArgument produces for string payloads.
                return UnwrapJsonNode(JsonNode.Parse(element.GetRawText()));
        }
    }

    internal static List<SkillParameter> ParseParametersFromSchema(string inputSchemaJson)
        => ParseSchema(inputSchemaJson).Parameters;

    internal static ParsedSchema ParseSchema(string inputSchemaJson)
    {
        var parameters = new List<SkillParameter>();
        var typeMap = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty schema: no parameters and an empty type map, so every argument is forwarded
        // without coercion.
        if (string.IsNullOrWhiteSpace(inputSchemaJson))
        {
            return new ParsedSchema(parameters, typeMap);
        }

        // Any failure below keeps the parameters gathered so far, since each is added inside the
        // loop.
        try
        {
            using var doc = JsonDocument.Parse(inputSchemaJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("properties", out var props) ||
                props.ValueKind != JsonValueKind.Object)
            {
                return new ParsedSchema(parameters, typeMap);
            }

            var requiredSet = new HashSet<string>(StringComparer.Ordinal);
            // Non-string entries in "required" are skipped, and duplicates collapse.
            if (root.TryGetProperty("required", out var reqEl) && reqEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in reqEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (s is not null)
                        {
                            requiredSet.Add(s);
                        }
                    }
                }
            }

            foreach (var prop in props.EnumerateObject())
            {
                SkillParameter param;
                try
                {
                    param = ParseProperty(root, prop.Name, prop.Value, requiredSet.Contains(prop.Name));
                }
                catch
                {
                    // A property that fails to parse degrades to a plain string parameter instead
                    // of dropping the rest. Its declared type "string" means its arguments are
                    // never converted.
                    param = new SkillParameter
                    {
                        Name = prop.Name,
                        Type = "string",
                        Description = "",
                        IsRequired = requiredSet.Contains(prop.Name),
                    };
                }

                parameters.Add(param);
                // A property name repeated in the JSON yields two parameters, and the later one's
                // type wins here.
                typeMap[param.Name] = param.Type;
            }
        }
        catch
        {
            // Yield the parameters gathered so far rather than throwing.
        }

        return new ParsedSchema(parameters, typeMap);
    }

    private static SkillParameter ParseProperty(JsonElement root, string name, JsonElement rawSchema, bool isRequired)
    {
        // Description, enum and default are read from the resolved target, so keywords written
        // beside a resolvable $ref are ignored.
        var schema = ResolveRef(root, rawSchema);
        // A reference that could not be resolved is kept and reported in the
        // description instead of failing the parameter.
        string? unresolvedRef = TryGetRef(schema, out var refPointer) ? refPointer : null;
        var type = ResolveType(root, schema);

        var descriptionBuilder = new StringBuilder();
        if (unresolvedRef is not null)
        {
            descriptionBuilder.Append("Schema reference '").Append(unresolvedRef).Append("' could not be resolved.");
        }

        if (schema.ValueKind == JsonValueKind.Object
            && schema.TryGetProperty("description", out var descEl)
            && descEl.ValueKind == JsonValueKind.String)
        {
            descriptionBuilder.Append(descEl.GetString());
        }

        List<string>? validValues = null;
        if (schema.ValueKind == JsonValueKind.Object
            && schema.TryGetProperty("enum", out var enumEl)
            && enumEl.ValueKind == JsonValueKind.Array)
        {
            // Non-string enum members keep their raw JSON text: [1, "a", null] lists as "1", "a",
            // "null". A null string becomes "".
            validValues = enumEl.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText())
                .ToList();
        }

        object? defaultValue = null;
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("default", out var defEl))
        {
            // A JSON null default unwraps to null, the same as no default.
            defaultValue = UnwrapJsonElement(defEl);
        }

        var structuralHint = DescribeStructure(root, schema, type);
        if (structuralHint is not null)
        {
            // Include the shape of objects and arrays in the description.
            if (descriptionBuilder.Length > 0)
            {
                descriptionBuilder.Append(' ');
            }

            descriptionBuilder.Append(structuralHint);
        }

        return new SkillParameter
        {
            Name = name,
            Type = type,
            Description = McpTextSanitizer.SanitizeDescription(descriptionBuilder.ToString(), 2048) ?? "",
            IsRequired = isRequired,
            ValidValues = validValues,
            DefaultValue = defaultValue,
        };
    }

    /// <summary>
    /// Follows a local <c>#/...</c> JSON pointer reference such as
    /// <c>#/$defs/&lt;Name&gt;</c>. Any other shape is returned unchanged so
    /// the best-effort parser can describe it.
    /// </summary>
    internal static JsonElement ResolveRef(JsonElement root, JsonElement schema, int depth = 0)
    {
        // Chained references are followed at most nine levels deep (depth 0 to 8). A cycle such as
        // a definition pointing to itself stops there, and the check below then returns the
        // original schema with its $ref, which ParseProperty reports as unresolved.
        if (depth > 8 || !TryGetRef(schema, out var reference))
        {
            return schema;
        }

        // Only document-local pointers are followed. A URL or relative-file reference is returned
        // as is and reported unresolved.
        if (!reference.StartsWith("#/", StringComparison.Ordinal))
        {
            return schema;
        }

        var current = root;
        foreach (var rawSegment in reference[2..].Split('/'))
        {
            // Unescaping replaces "~1" before "~0", so a segment "a~01" becomes "a~1"; swapping
            // the two calls would turn it into "a/".
            var segment = rawSegment.Replace("~1", "/").Replace("~0", "~");
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out var next))
            {
                return schema;
            }

            current = next;
        }

        // The pointer must land on an object. A boolean or scalar there counts as unresolved.
        if (current.ValueKind != JsonValueKind.Object)
        {
            return schema;
        }

        var resolved = ResolveRef(root, current, depth + 1);
        // An unresolvable reference keeps the pointer-bearing schema.
        return TryGetRef(resolved, out _) ? schema : resolved;
    }

    private static bool TryGetRef(JsonElement schema, out string pointer)
    {
        pointer = string.Empty;
        if (schema.ValueKind == JsonValueKind.Object
            && schema.TryGetProperty("$ref", out var refEl)
            && refEl.ValueKind == JsonValueKind.String)
        {
            var value = refEl.GetString();
            // An empty "$ref" string counts as no reference.
            if (!string.IsNullOrEmpty(value))
            {
                pointer = value!;
                return true;
            }
        }

        return false;
    }

    internal static string ResolveType(JsonElement root, JsonElement schema)
        => ResolveType(ResolveRef(root, schema));

    /// <summary>
    /// Order: an explicit "type" (a string, or the first non-"null" entry of an array), then the
    /// first non-"null" type among anyOf and then oneOf alternatives, then enum gives string,
    /// properties object, items array, and otherwise string. Example: ["null","integer"] gives
    /// "integer".
    /// </summary>
    internal static string ResolveType(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object)
        {
            // A non-object schema, such as true, is treated as string.
            return "string";
        }

        if (schema.TryGetProperty("type", out var typeEl))
        {
            if (typeEl.ValueKind == JsonValueKind.String)
            {
                var single = typeEl.GetString();
                if (!string.IsNullOrEmpty(single) && single != "null")
                {
                    return single;
                }
            }
            else if (typeEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in typeEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrEmpty(s) && !string.Equals(s, "null", StringComparison.Ordinal))
                        {
                            return s;
                        }
                    }
                }
            }
        }

        foreach (var key in new[] { "anyOf", "oneOf" })
        {
            // Alternatives are read as written. One given only as a $ref has no "type" here and is
            // passed over.
            if (schema.TryGetProperty(key, out var alts) && alts.ValueKind == JsonValueKind.Array)
            {
                foreach (var alt in alts.EnumerateArray())
                {
                    if (alt.ValueKind == JsonValueKind.Object
                        && alt.TryGetProperty("type", out var t)
                        && t.ValueKind == JsonValueKind.String)
                    {
                        var s = t.GetString();
                        if (!string.IsNullOrEmpty(s) && !string.Equals(s, "null", StringComparison.Ordinal))
                        {
                            return s;
                        }
                    }
                }
            }
        }

        if (schema.TryGetProperty("enum", out _))
        {
            return "string";
        }

        if (schema.TryGetProperty("properties", out _))
        {
            return "object";
        }

        if (schema.TryGetProperty("items", out _))
        {
            return "array";
        }

        return "string";
    }

    private static string? DescribeStructure(JsonElement root, JsonElement schema, string type)
    {
        if (schema.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Example: "Object with fields: id (integer, required), tags (array)." An empty properties
        // object gives "Object.".
        if (type == "object"
            && schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object)
        {
            var fields = DescribeFields(root, schema, properties);
            return fields.Count == 0
                ? "Object."
                : "Object with fields: " + string.Join(", ", fields) + ".";
        }

        if (type == "array" && schema.TryGetProperty("items", out var items))
        {
            // A tuple-style "items" array is not an object, so it resolves to type string and
            // reads "Array of string.".
            var item = ResolveRef(root, items);
            var itemType = ResolveType(item);
            if (itemType == "object"
                && item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("properties", out var itemProperties)
                && itemProperties.ValueKind == JsonValueKind.Object)
            {
                var fields = DescribeFields(root, item, itemProperties);
                return "Array of objects with fields: " + string.Join(", ", fields) + ".";
            }

            return "Array of " + itemType + ".";
        }

        return null;
    }

    private static List<string> DescribeFields(JsonElement root, JsonElement owner, JsonElement properties)
    {
        // Required names come from the owner's own "required" list. Fields are described one level
        // deep, by type only.
        var required = new HashSet<string>(StringComparer.Ordinal);
        if (owner.TryGetProperty("required", out var requiredElement)
            && requiredElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in requiredElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var name = item.GetString();
                    if (name is not null)
                    {
                        required.Add(name);
                    }
                }
            }
        }

        return properties.EnumerateObject()
            .Select(p => required.Contains(p.Name)
                ? $"{p.Name} ({ResolveType(root, p.Value)}, required)"
                : $"{p.Name} ({ResolveType(root, p.Value)})")
            .ToList();
    }

    /// <summary>
    /// Parameters keeps schema order. TypeMap maps each parameter name to its declared type and
    /// drives CoerceArgument.
    /// </summary>
    internal sealed record ParsedSchema(
        List<SkillParameter> Parameters,
        Dictionary<string, string> TypeMap);
}
