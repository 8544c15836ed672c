using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Reflection;
namespace SydeTor.Agent.Catalog;
/// <summary>Exact descriptor contract captured before a dispatch effect resolver or invoker runs.</summary>
public sealed record ToolDispatchDescriptorEvidence(
    string ContractJson,
    string InvokeStamp,
    string EffectResolverStamp);
/// <summary>The exact descriptor/dispatch evidence admitted by the deterministic tool caller.</summary>
/// <param name="RequiredInputsChecked">True when the caller checked the exact declared required inputs.</param>
/// <param name="DescriptorEvidence">The full immutable contract evidence from which <see cref="DescriptorSha256"/> was derived.</param>
/// <param name="TypedInputSha256">Canonical hash of the typed input that will be passed to the descriptor invocation delegate.</param>
public sealed record ToolDispatchPlan(
    string RawName,
    string? CanonicalName,
    string InputSha256,
    string? DescriptorSha256,
    ToolSideEffect? SideEffect,
    bool InputValidated,
    string Outcome,
    bool RequiredInputsChecked = false,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ToolDispatchDescriptorEvidence? DescriptorEvidence = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? TypedInputSha256 = null);
/// <summary>Strict exact dispatch identity and argument validation without invoking a tool.</summary>
public static class ToolDispatchPolicy
{
    /// <summary>Resolves exactly one descriptor; displayed aliases can never bind IDs or arguments.</summary>
    public static ToolDescriptor? Resolve(IEnumerable<ToolDescriptor> tools, string name)
    {
        var values = tools.ToArray();
        var exact = values.Where(t => t.ToolId.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Two or more case-insensitive ID matches count as ambiguous and yield null; no fallback
        // to the underscore form is tried.
        if (exact.Length != 0) return exact.Length == 1 ? exact[0] : null;
        // Only when no ID matches exactly is the dotted ID compared with dots turned into
        // underscores, e.g. "fs.read" matches "FS_READ"; this must also be unique.
        var leaf = values.Where(t => t.ToolId.Replace('.', '_').Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        // No default namespace is inferred from a bare leaf or a partial provider segment.
        return leaf.Length == 1 ? leaf[0] : null;
    }

    /// <summary>Validates the complete typed DTO with the same Data Annotations used by MCP dispatch.</summary>
    public static object DeserializeValidated(
        JsonObject input, ToolDescriptor descriptor, JsonSerializerOptions options, bool requireDeclaredInputs = true)
    {
        // Required inputs are checked on the raw JSON before deserialization, since a typed DTO
        // cannot tell a missing property from a default value.
        if (requireDeclaredInputs) ValidateRequired(input, descriptor.InputSchema, options.PropertyNameCaseInsensitive, "", null);
        // A JsonObject input type gets a deep clone so that the returned value shares no nodes
        // with the caller's input.
        object typed = descriptor.InputType == typeof(JsonObject)
            ? input.DeepClone()
            : JsonSerializer.Deserialize(input.ToJsonString(options), descriptor.InputType, options)
              ?? throw new JsonException("Tool input has no typed value.");
        var results = new List<ValidationResult>();
        // validateAllProperties makes range, length and pattern attributes run as well, not just
        // [Required].
        if (!Validator.TryValidateObject(typed, new ValidationContext(typed), results, validateAllProperties: true))
            throw new JsonException("Tool arguments violate declared validation constraints.");
        return typed;
    }

    /// <summary>The deterministic validator must implement the advertised required-input contract.</summary>
    private static void ValidateRequired(
        JsonNode? input, JsonNode? schema, bool ignoreCase, string path, string? optionalAncestor)
    {
        if (schema is not JsonObject s) return;
        if (input is JsonObject o)
        {
            if (s["required"] is JsonArray required) foreach (var node in required)
            {
                // A null entry or non-string entry in "required" throws rather than being skipped,
                // so broken metadata never passes as valid.
                var property = node?.GetValue<string>() ?? throw new JsonException("Invalid tool required-input metadata.");
                var present = o.Where(p => p.Key.Equals(property, ignoreCase
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToArray();
                // A property matched by two keys differing only in case under case-insensitive
                // options counts as ambiguous; an explicit JSON null counts as missing.
                if (present.Length != 1 || present[0].Value is null)
                    throw new JsonException($"Required tool argument '{path}{property}' is missing, ambiguous or null." +
                        (optionalAncestor is null ? "" : $" The enclosing '{optionalAncestor}' argument is optional: omit it entirely unless every value inside it is known."));
            }
            // Input keys with no matching schema property, or more than one, are not descended
            // into.
            if (s["properties"] is JsonObject properties) foreach (var pair in o)
            {
                var known = properties.Where(p => p.Key.Equals(pair.Key, ignoreCase
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToArray();
                if (known.Length == 1)
                {
                    // Required-ness is looked up with the schema's own key spelling, ordinally,
                    // even when input keys are matched ignoring case.
                    bool currentRequired = s["required"] is JsonArray a && a.Any(n => n?.GetValue<string>()
                        is { } value && value.Equals(known[0].Key, StringComparison.Ordinal));
                    // The first optional ancestor on the path is kept for all deeper levels, so
                    // the error points at the outermost object the caller could omit.
                    ValidateRequired(pair.Value, known[0].Value, ignoreCase,
                        path + known[0].Key + ".", optionalAncestor ?? (currentRequired ? null : path + known[0].Key));
                }
            }
        }
        else if (input is JsonArray array && s["items"] is { } items) foreach (var item in array)
            ValidateRequired(item, items, ignoreCase, path + "[].", optionalAncestor);
    }

    /// <summary>Captures canonical pre/descriptor identity, typed input hash and dynamic effect.</summary>
    public static ToolDispatchPlan Capture(
        string rawName, JsonObject input, ToolDescriptor? descriptor,
        JsonSerializerOptions options, bool requireDeclaredInputs = true)
    {
        // This hash covers the raw input as sent, so it exists even for unresolved tools or
        // invalid input.
        string inputHash = Hash(input.ToJsonString());
        if (descriptor is null)
            return new ToolDispatchPlan(rawName, null, inputHash, null, null, false, "unresolved-tool");
        // Evidence is captured before validation so that invalid-input plans still record which
        // descriptor rejected them.
        var evidence = Evidence(descriptor);
        string descriptorHash = Fingerprint(evidence);
        try
        {
            // The side effect is resolved from the typed value, so a plan with InputValidated
            // false never carries a side effect.
            object typed = DeserializeValidated(input, descriptor, options, requireDeclaredInputs);
            return new ToolDispatchPlan(
                rawName, descriptor.ToolId, inputHash, descriptorHash,
                descriptor.EffectiveSideEffect(typed), true, "validated-input", requireDeclaredInputs,
                DescriptorEvidence: evidence, TypedInputSha256: TypedInputHash(descriptor, typed, options));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException
                               or ValidationException)
        {
            // Only the listed exception types become invalid-input; anything else propagates to
            // the caller.
            return new ToolDispatchPlan(rawName, descriptor.ToolId, inputHash, descriptorHash, null, false,
                "invalid-input", requireDeclaredInputs, DescriptorEvidence: evidence);
        }
    }

    /// <summary>Hash of the complete advertised descriptor/provider binding, not display fields only.</summary>
    public static string Fingerprint(ToolDescriptor tool) =>
        Fingerprint(Evidence(tool));

    /// <summary>Canonical hash of the exact DTO that the invocation delegate will receive.</summary>
    public static string TypedInputHash(
        ToolDescriptor tool, object input, JsonSerializerOptions options) =>
        Hash(JsonSerializer.Serialize(input, tool.InputType, options));

    /// <summary>Hash the exact immutable descriptor evidence used by the deterministic caller.</summary>
    public static string Fingerprint(ToolDispatchDescriptorEvidence evidence) =>
        Hash(Hash(evidence.ContractJson).ToLowerInvariant() + "|" + evidence.InvokeStamp + "|" + evidence.EffectResolverStamp);

    /// <summary>Snapshot in the exact advertised descriptor contract, including wire schema and tool kind.</summary>
    public static ToolDispatchDescriptorEvidence Evidence(ToolDescriptor tool) =>
        new(AdmittedCapabilityCatalog.DescriptorContractJson(tool),
            Stamp(tool.Invoke), Stamp(tool.ResolveSideEffect));

    /// <summary>
    /// Module version ID plus metadata token identifies the exact compiled method, so rebinding a
    /// descriptor to another delegate changes the fingerprint.
    /// </summary>
    internal static string Stamp(Delegate? method) => method is null
        ? "none" : method.Method.Module.ModuleVersionId + ":" + method.Method.MetadataToken;

    /// <summary>A correlated JSON result. Malformed tool-origin payloads remain inert strings, not parsed JSON.</summary>
    public static string CorrelatedResult(string callId, string toolId, string result, bool isError)
    {
        JsonNode? value;
        // Invalid JSON is stored as a single string value so it is never interpreted as structure
        // inside the envelope.
        try { value = JsonNode.Parse(result); } catch (JsonException) { value = JsonValue.Create(result); }
        return new JsonObject
        {
            ["toolCallId"] = callId,
            ["canonicalToolId"] = toolId,
            ["sourceReceiptId"] = "tool:" + callId,
            ["isError"] = isError,
            ["result"] = value,
        }.ToJsonString();
    }

    /// <summary>
    /// Output is uppercase hex; Fingerprint lowercases the inner contract hash, so both casings
    /// appear in its input.
    /// </summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
