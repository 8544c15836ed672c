/*
 * Resolves a tool name against a catalog, checks and types the tool's JSON arguments, and records
 * the outcome as a hashed dispatch plan; it also picks tools named in a user message. Capture is
 * the entry point: it hashes the raw input, fingerprints the resolved descriptor, then runs
 * DeserializeValidated, which runs the recursive required-field walk before typed deserialization
 * and DataAnnotations checks. The descriptor fingerprint combines a hash of the descriptor's
 * contract JSON with stamps of its invoke and side-effect delegates, so a changed contract or a
 * different delegate method gives a different fingerprint. CorrelatedResult wraps a tool's output
 * in the envelope returned to the model.
 */
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace SydeTor.Agent.Catalog;
/// <summary>
/// RequiredInputsChecked echoes the flag Capture was given. DescriptorEvidence and TypedInputSha256
/// are left out of serialized JSON when null, which happens for unresolved tools and for invalid
/// input.
/// </summary>
public sealed record ToolDispatchPlan(string RawName, string? CanonicalName, string InputSha256, string? DescriptorSha256, ToolSideEffect? SideEffect, bool InputValidated, string Outcome, bool RequiredInputsChecked = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ToolDispatchDescriptorEvidence? DescriptorEvidence = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TypedInputSha256 = null);
public static class ToolDispatchPolicy
{
    /// <summary>
    /// Matching is case-insensitive and needs exactly one hit. Duplicate ids give null rather than
    /// the first. Only when no id matches directly is the underscore form tried, so "fs_read" finds
    /// a tool with id "fs.read".
    /// </summary>
    public static ToolDescriptor? Resolve(IEnumerable<ToolDescriptor> tools, string name)
    {
        var catalog = tools.ToArray();
        var exact = catalog.Where(t => t.ToolId.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exact.Length > 0) return exact.Length == 1 ? exact[0] : null;
        var legacy = catalog.Where(t => t.ToolId.Replace('.', '_').Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        return legacy.Length == 1 ? legacy[0] : null;
    }

    public static object DeserializeValidated(JsonObject input, ToolDescriptor descriptor, JsonSerializerOptions options, bool requireDeclaredInputs = true)
    {
        // Runs before typing, so a missing field is reported by its dotted path rather than
        // defaulted by the deserializer.
        if (requireDeclaredInputs) ValidateRequired(input, descriptor.InputSchema, options.PropertyNameCaseInsensitive, "", null);
        // A JsonObject input type gets a deep copy, so the caller's node is not shared with the
        // result; other types round-trip through a JSON string with the caller's options.
        var typed = descriptor.InputType == typeof(JsonObject)
            ? input.DeepClone()
            : JsonSerializer.Deserialize(input.ToJsonString(options), descriptor.InputType, options)
              ?? throw new JsonException("Tool input has no typed value.");
        var results = new List<ValidationResult>();
        // The final argument also checks every property's attributes, not only those marked
        // required; any failure becomes a JsonException.
        if (!Validator.TryValidateObject(typed, new ValidationContext(typed), results, true))
            throw new JsonException("Tool arguments violate declared validation constraints.");
        return typed;
    }

    /// <summary>
    /// Enforces the closed subset of JSON Schema required by catalog tools:
    /// object `required` lists recursively, including nested object
    /// properties and required object-array item properties.
    /// </summary>
    private static void ValidateRequired(JsonNode input, JsonNode schema, bool ignoreCase, string path, string? optionalAncestor)
    {
        // A non-object schema places no constraints, and input that is neither object nor array,
        // JSON null included, is not checked.
        if (schema is not JsonObject s) return;
        if (input is JsonObject node)
        {
            if (s["required"] is JsonArray required) foreach (var item in required)
            {
                // A null entry in the schema's required list is rejected as bad metadata.
                if (item?.GetValue<string>() is not { } domainKey)
                    throw new JsonException("Invalid tool required-input metadata.");
                var exact = node.Where(p => p.Key.Equals(domainKey, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToArray();
                // Zero matches, two keys that differ only in case under case-insensitive matching,
                // or an explicit JSON null all fail.
                if (exact.Length != 1 || exact[0].Value is null)
                    throw new JsonException(
                        $"Required tool argument '{path}{domainKey}' is missing, ambiguous or null." +
                        (optionalAncestor is null ? "" : $" The enclosing '{optionalAncestor}' argument is optional: omit it entirely unless every value inside it is known."));
            }
            // Only keys present in the input are walked; schema properties absent from the input
            // are not visited.
            if (s["properties"] is JsonObject properties) foreach (var (key, value) in node)
            {
                var known = properties.Where(p => p.Key.Equals(key, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToArray();
                if (known.Length == 1)
                {
                    // The flag is set when the matched property is listed in required. A property
                    // not listed becomes the recorded optional ancestor unless an outer one is
                    // already recorded, and that name is added to the error message.
                    var optional = s["required"] is JsonArray requiredList && requiredList.Any(n => n?.GetValue<string>() is { } k && k.Equals(known[0].Key, StringComparison.Ordinal));
                    ValidateRequired(value!, known[0].Value!, ignoreCase, $"{path}{known[0].Key}.", optionalAncestor ?? (optional ? null : $"{path}{known[0].Key}"));
                }
            }
            return;
        }
        // Every element is checked against the items schema, with "[]." added to the path, for
        // example "files.[].name".
        if (input is JsonArray array && s["items"] is JsonNode items) foreach (var item in array) ValidateRequired(item!, items, ignoreCase, $"{path}[].", optionalAncestor);
    }
    public static ToolDispatchPlan Capture(string rawName, JsonObject input, ToolDescriptor? descriptor, JsonSerializerOptions options, bool requireDeclaredInputs = true)
    {
        // Uses default serialization, not the caller's options, so the hash covers the input as
        // received.
        var inputHash = Hash(input.ToJsonString());
        if (descriptor is null)
            return new ToolDispatchPlan(rawName, null, inputHash, null, null, false, "unresolved-tool", false);
        // Evidence is computed before the try block so that plans for invalid input still carry
        // the descriptor fingerprint.
        var descriptorEvidence = Evidence(descriptor);
        var descriptorHash = Fingerprint(descriptorEvidence);
        try
        {
            var typed = DeserializeValidated(input, descriptor, options, requireDeclaredInputs);
            return new ToolDispatchPlan(rawName, descriptor.ToolId, inputHash, descriptorHash, descriptor.EffectiveSideEffect(typed), true, "validated-input", requireDeclaredInputs, descriptorEvidence, TypedInputHash(descriptor, typed, options));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or ValidationException)
        {
            return new ToolDispatchPlan(rawName, descriptor.ToolId, inputHash, descriptorHash, null, false, "invalid-input", requireDeclaredInputs, descriptorEvidence);
        }
    }
    public static string Fingerprint(ToolDescriptor tool) => Fingerprint(Evidence(tool));

    public static string TypedInputHash(ToolDescriptor tool, object input, JsonSerializerOptions options) =>
        Hash(JsonSerializer.Serialize(input, tool.InputType, options));

    public static string Fingerprint(ToolDispatchDescriptorEvidence evidence) =>
        Hash(Hash(evidence.ContractJson).ToLowerInvariant() + "|" + evidence.InvokeStamp + "|" + evidence.EffectResolverStamp);

    public static ToolDispatchDescriptorEvidence Evidence(ToolDescriptor tool) =>
        new(AdmittedCapabilityCatalog.DescriptorContractJson(tool), Stamp(tool.Invoke), Stamp(tool.ResolveSideEffect));

    /// <summary>Construct the protocol-neutral result the agent returns to a model.</summary>
    public static string CorrelatedResult(string callId, string toolId, string result, bool isError)
    {
        JsonNode payload;
        // Text that is not valid JSON is kept as a JSON string value, so the envelope always
        // serializes.
        try { payload = JsonNode.Parse(result)!; }
        catch (JsonException) { payload = JsonValue.Create(result)!; }
        var envelope = new JsonObject
        {
            ["toolCallId"] = callId,
            ["canonicalToolId"] = toolId,
            ["sourceReceiptId"] = "tool:" + callId,
            ["isError"] = isError,
            ["result"] = payload
        };
        return envelope.ToJsonString();
    }
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Combines the module version id with the method's metadata token, so the stamp changes when
    /// the method or its assembly build changes; a missing delegate gives "none".
    /// </summary>
    internal static string Stamp(Delegate? method) => method is null ? "none" : $"{method.Method.Module.ModuleVersionId}:{method.Method.MetadataToken}";
}
public static class ToolInvocationPhrasePolicy
{
    public static IReadOnlyList<ToolDescriptor> SelectExplicitCalls(string userMessage,
        IReadOnlyList<ToolDescriptor> candidates)
    {
        // Duplicate ids that differ only in case keep the first descriptor.
        var byId = candidates.GroupBy(t => t.ToolId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var selected = new Dictionary<string, ToolDescriptor>(StringComparer.OrdinalIgnoreCase);
        // Needs a verb (call, use, invoke, run) at the start, after sentence punctuation or after
        // "then", and an id with at least one dot; "Then please call `fs.read`." selects fs.read.
        // The lookahead rejects a partial match on a longer id, and the one-second timeout throws
        // if it is exceeded.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(userMessage,
            @"(?:^|[.!?;:\n]\s*|\bthen\s+)(?:please\s+)?(?:call|use|invoke|run)\s+(?:the\s+)?[`""]?(?<id>[a-z][a-z0-9_-]*(?:\.[a-z0-9_-]+)+)[`""]?(?![\w-]|\.[a-z0-9_-])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1)))
            if (byId.TryGetValue(match.Groups["id"].Value, out var tool)) selected.TryAdd(tool.ToolId, tool);
        return selected.Values.ToArray();
    }
    public static ToolDescriptor? Select(string userMessage, IReadOnlyList<ToolDescriptor> candidates)
    {
        var command = Normalize(userMessage);
        if (command.Length == 0) return null;
        ToolDescriptor? selected = null;
        foreach (var tool in candidates)
        {
            // The whole normalized message must equal a normalized phrase; partial matches do not
            // count.
            if (!tool.UserInvocationPhrases.Any(phrase => Normalize(phrase) == command)) continue;
            // Two descriptors that share a ToolId are not treated as a conflict.
            if (selected is not null && selected.ToolId != tool.ToolId) return null; // ambiguous: fail closed
            selected = tool;
        }
        return selected;
    }
    private static string Normalize(string value)
    {
        // Collapses whitespace runs, strips trailing periods, exclamation and question marks, and
        // lowercases: "  Please  Show Status!! " becomes "please show status", then "show status".
        var text = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', '!', '?').ToLowerInvariant();
        // Only one leading and one trailing "please" is removed, so a message of just "please"
        // stays unchanged.
        if (text.StartsWith("please ", StringComparison.Ordinal)) text = text[7..];
        if (text.EndsWith(" please", StringComparison.Ordinal)) text = text[..^7];
        return text.Trim();
    }
}
