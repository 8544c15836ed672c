/*
 * Builds a versioned, size-bounded description of operator work and a SHA-256 over its canonical
 * JSON. Create checks each field, rewrites the parameters with ordinally sorted keys through
 * Normalize and WriteNormalized, then sorts the effects and rejects duplicates. It then serializes
 * one fixed property order, so equal inputs yield the same CanonicalJson and hash. Parse reads
 * that JSON shape back, demanding the exact field set and the current version, and hands the
 * values to Create, so both paths share one set of rules.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Abstractions.AgentWork;

public sealed class OperatorWorkContract
{
    /// <summary>
    /// Written into the canonical JSON and required by Parse, so changing it changes every hash and
    /// makes JSON carrying the old value unparseable.
    /// </summary>
    public const int CurrentVersion = 2;
    private OperatorWorkContract(string taskId, string objective, JsonElement parameters, string sourceId,
        string requiredLocalResult, IReadOnlyList<OperatorWorkEffect> allowedEffects, string canonicalJson)
    {
        TaskId = taskId;
        Objective = objective;
        Parameters = parameters;
        SourceId = sourceId;
        RequiredLocalResult = requiredLocalResult;
        AllowedEffects = allowedEffects;
        CanonicalJson = canonicalJson;
        // Hashes the UTF-8 bytes of the canonical JSON; Convert.ToHexString yields 64 uppercase
        // hex characters.
        Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson)));
    }

    public int Version => CurrentVersion;
    public string TaskId { get; }
    public string Objective { get; }
    public JsonElement Parameters { get; }
    public string SourceId { get; }
    public string RequiredLocalResult { get; }
    public IReadOnlyList<OperatorWorkEffect> AllowedEffects { get; }
    public string CanonicalJson { get; }
    public string Sha256 { get; }

    public static OperatorWorkContract Create(string taskId, string objective, JsonElement parameters,
        string sourceId, string requiredLocalResult, IReadOnlyList<OperatorWorkEffect> allowedEffects)
    {
        // Ids must pass ValidId with their own caps (task 150, source 200). Objective and result
        // must be non-blank, free of control characters and at most 2,000 and 200 chars.
        // Parameters must be a JSON object. A null effect list throws here, while an empty one is
        // accepted.
        if (!ValidId(taskId, 150)
            || !ValidId(sourceId, 200)
            || string.IsNullOrWhiteSpace(objective) || objective.Length > 2_000 || objective.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(requiredLocalResult) || requiredLocalResult.Length > 200
            || requiredLocalResult.Any(char.IsControl) || parameters.ValueKind != JsonValueKind.Object
            || allowedEffects is null || allowedEffects.Count > 32)
            throw new ArgumentException("Operator work requires bounded task, source, objective, local result and effects.");

        var normalizedParameters = Normalize(parameters, 0);
        // The 8 KiB cap applies to the normalized compact form, so whitespace in the caller's JSON
        // does not count against it.
        if (Encoding.UTF8.GetByteCount(normalizedParameters.GetRawText()) > 8 * 1024)
            throw new ArgumentException("Operator work parameters exceed the byte limit.", nameof(parameters));
        var effects = allowedEffects.ToArray();
        if (effects.Any(e => e is null || !ValidId(e.ToolId, 200)
            || !ValidId(e.EffectId, 100) || !ValidId(e.TargetId, 200)
            || !SideEffects.Contains(e.SideEffect)))
            throw new ArgumentException("Operator work contains an unknown or unbounded effect.", nameof(allowedEffects));
        // Ordinal sorting makes the effect order independent of input order, which keeps the
        // canonical JSON and hash stable.
        effects = effects.OrderBy(e => e.ToolId, StringComparer.Ordinal).ThenBy(e => e.EffectId, StringComparer.Ordinal)
            .ThenBy(e => e.TargetId, StringComparer.Ordinal).ThenBy(e => e.SideEffect, StringComparer.Ordinal).ToArray();
        // Sorting puts effects that share tool, effect and target next to each other, so comparing
        // neighbours finds every duplicate. The side effect is ignored here, so
        // ("t","e","x","ReadOnly") together with ("t","e","x","Exec") is rejected.
        if (effects.Zip(effects.Skip(1)).Any(pair => pair.First.ToolId == pair.Second.ToolId
            && pair.First.EffectId == pair.Second.EffectId && pair.First.TargetId == pair.Second.TargetId))
            throw new ArgumentException("Operator work contains a duplicate effect.", nameof(allowedEffects));

        var canonical = JsonSerializer.Serialize(new
        {
            version = CurrentVersion,
            taskId,
            objective,
            parameters = normalizedParameters,
            sourceId,
            requiredLocalResult,
            allowedEffects = effects.Select(e => new { toolId = e.ToolId, effectId = e.EffectId, targetId = e.TargetId, sideEffect = e.SideEffect }).ToArray(),
        });
        // Same 16 KiB cap that Parse applies to its input.
        if (Encoding.UTF8.GetByteCount(canonical) > 16 * 1024)
            throw new ArgumentException("Operator work exceeds the byte limit.");
        return new OperatorWorkContract(taskId, objective, normalizedParameters, sourceId, requiredLocalResult,
            Array.AsReadOnly(effects), canonical);
    }

    public static OperatorWorkContract Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 16 * 1024)
            throw new ArgumentException("Operator work JSON is empty or oversized.", nameof(json));
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Demands an object with exactly these seven names. A value of the wrong JSON kind makes
        // the getters below throw their own exceptions rather than ArgumentException.
        RequireFields(root, "version", "taskId", "objective", "parameters", "sourceId", "requiredLocalResult", "allowedEffects");
        if (root.GetProperty("version").GetInt32() != CurrentVersion)
            throw new ArgumentException("Unknown operator work version.", nameof(json));
        var encodedEffects = root.GetProperty("allowedEffects");
        // Checked before any effect is built; Create repeats the 32 cap and the per-effect checks.
        if (encodedEffects.ValueKind != JsonValueKind.Array || encodedEffects.GetArrayLength() > 32)
            throw new ArgumentException("Invalid operator work effects.", nameof(json));
        var effects = new List<OperatorWorkEffect>();
        foreach (var encoded in encodedEffects.EnumerateArray())
        {
            RequireFields(encoded, "toolId", "effectId", "targetId", "sideEffect");
            effects.Add(new OperatorWorkEffect(encoded.GetProperty("toolId").GetString()!,
                encoded.GetProperty("effectId").GetString()!, encoded.GetProperty("targetId").GetString()!,
                encoded.GetProperty("sideEffect").GetString()!));
        }
        return Create(root.GetProperty("taskId").GetString()!, root.GetProperty("objective").GetString()!,
            root.GetProperty("parameters"), root.GetProperty("sourceId").GetString()!,
            root.GetProperty("requiredLocalResult").GetString()!, effects);
    }

    /// <summary>
    /// Allows only ASCII letters, digits and . _ : -, so "task-01:a" passes while "task 1" fails on
    /// the space.
    /// </summary>
    private static bool ValidId(string? value, int max)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= max
           && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or ':' or '-');

    /// <summary>
    /// Each property must be one of names and appear once. Since every found name is then a member
    /// of names, a matching count means none is missing. JsonDocument keeps repeated property
    /// names, hence the explicit duplicate test.
    /// </summary>
    private static void RequireFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("Operator work must be an object.");
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!Array.Exists(names, name => StringComparer.Ordinal.Equals(name, property.Name)) || !found.Add(property.Name))
                throw new ArgumentException("Operator work has an unknown or duplicate field.");
        }
        if (found.Count != names.Length) throw new ArgumentException("Operator work is missing a required field.");
    }

    /// <summary>
    /// Writes the value to a buffer in normalized form and parses it again; Clone lets the returned
    /// element outlive the disposed document.
    /// </summary>
    private static JsonElement Normalize(JsonElement value, int depth)
    {
        if (depth > 12) throw new ArgumentException("Operator work parameters are too deep.");
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) WriteNormalized(writer, value, depth);
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    private static void WriteNormalized(Utf8JsonWriter writer, JsonElement value, int depth)
    {
        // The root is depth 0 and each nested value adds one, so any value at depth 13, even a
        // scalar, throws.
        if (depth > 12) throw new ArgumentException("Operator work parameters are too deep.");
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var properties = value.EnumerateObject().ToArray();
                // Objects may hold at most 64 properties, each name once by ordinal comparison;
                // keys are then written in ordinal order so equal objects serialize identically.
                if (properties.Length > 64 || properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
                    throw new ArgumentException("Operator work parameters contain duplicate or excess fields.");
                foreach (var property in properties.OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteNormalized(writer, property.Value, depth + 1);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                if (value.GetArrayLength() > 64) throw new ArgumentException("Operator work parameter array is too large.");
                foreach (var item in value.EnumerateArray()) WriteNormalized(writer, item, depth + 1);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Undefined: throw new ArgumentException("Undefined operator work parameter.");
            // Strings, numbers, booleans and null are written from the element unchanged, so
            // number text such as 1.0 is kept as given.
            default: value.WriteTo(writer); break;
        }
    }

    /// <summary>
    /// Compared ordinally, so casing must match exactly and "readonly" is rejected.
    /// </summary>
    private static readonly HashSet<string> SideEffects = new(StringComparer.Ordinal)
    {
        "ReadOnly", "WritesLocal", "ExternalSend", "Destructive", "Exec",
    };
}
