/*
 * Builds and checks a version-2 work contract. Create bounds every field's length, characters and
 * count, rewrites the parameters with keys sorted at every level, and sorts the effects. It then
 * serializes everything into one canonical JSON string and keeps that string's SHA-256. Parse
 * demands exactly the expected fields and passes the values to Create, so equal content gives the
 * same canonical text and hash on both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Abstractions.AgentWork;

/// <summary>
/// One allowed effect for a local contract-v2 worker.
/// </summary>
public sealed record OperatorWorkEffect(
    string ToolId,
    string EffectId,
    string TargetId,
    string SideEffect);

/// <summary>
/// Bounded desired-state envelope for local work. The complete v2 JSON may be
/// at most 16 KiB; parameters are compact, key-sorted JSON of at most 8 KiB.
/// </summary>
public sealed class OperatorWorkContract
{
    public const int CurrentVersion = 2;

    /// <summary>
    /// The constructor is private, so every instance passes through Create's checks.
    /// </summary>
    private OperatorWorkContract(
        string taskId,
        string objective,
        JsonElement parameters,
        string sourceId,
        string requiredLocalResult,
        IReadOnlyList<OperatorWorkEffect> allowedEffects,
        string canonicalJson)
    {
        TaskId = taskId;
        Objective = objective;
        Parameters = parameters;
        SourceId = sourceId;
        RequiredLocalResult = requiredLocalResult;
        AllowedEffects = allowedEffects;
        CanonicalJson = canonicalJson;
        // The hash is upper-case hex over the UTF-8 bytes of the canonical JSON, so any input key
        // or effect order for the same content gives the same value.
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

    public static OperatorWorkContract Create(
        string taskId,
        string objective,
        JsonElement parameters,
        string sourceId,
        string requiredLocalResult,
        IReadOnlyList<OperatorWorkEffect> allowedEffects)
    {
        // Objective and result reject every control character, including newlines and tabs. An
        // empty effect list is accepted.
        if (!ValidId(taskId, 150) || !ValidId(sourceId, 200)
            || string.IsNullOrWhiteSpace(objective) || objective.Length > 2000
            || objective.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(requiredLocalResult) || requiredLocalResult.Length > 200
            || requiredLocalResult.Any(char.IsControl)
            || parameters.ValueKind != JsonValueKind.Object
            || allowedEffects is null || allowedEffects.Count > 32)
            throw new ArgumentException("Operator work requires bounded task, source, objective, local result and effects.");
        var normalized = Normalize(parameters, 0);
        // Size is measured on the compact, sorted form, so whitespace in the input does not count
        // toward the 8 KiB.
        if (Encoding.UTF8.GetByteCount(normalized.GetRawText()) > 8 * 1024)
            throw new ArgumentException("Operator work parameters exceed the byte limit.", nameof(parameters));
        var effects = allowedEffects.ToArray();
        if (effects.Any(e => e is null || !ValidId(e.ToolId, 200) || !ValidId(e.EffectId, 100)
                || !ValidId(e.TargetId, 200) || !SideEffects.Contains(e.SideEffect)))
            throw new ArgumentException("Operator work contains an unknown or unbounded effect.", nameof(allowedEffects));
        // An ordinal sort on all four fields removes any dependence on the caller's order. It also
        // puts entries that share tool, effect and target next to each other.
        effects = effects.OrderBy(e => e.ToolId, StringComparer.Ordinal)
            .ThenBy(e => e.EffectId, StringComparer.Ordinal)
            .ThenBy(e => e.TargetId, StringComparer.Ordinal)
            .ThenBy(e => e.SideEffect, StringComparer.Ordinal)
            .ToArray();
        // Because of that sort, comparing neighbours finds every repeat of the same tool, effect
        // and target, even when only SideEffect differs.
        if (effects.Zip(effects.Skip(1)).Any(pair => pair.First.ToolId == pair.Second.ToolId
            && pair.First.EffectId == pair.Second.EffectId
            && pair.First.TargetId == pair.Second.TargetId))
            throw new ArgumentException("Operator work contains a duplicate effect.", nameof(allowedEffects));
        // Property order here fixes the canonical field order, and parameters is written as its
        // normalized JSON.
        var canonical = JsonSerializer.Serialize(new
        {
            version = CurrentVersion,
            taskId,
            objective,
            parameters = normalized,
            sourceId,
            requiredLocalResult,
            allowedEffects = effects.Select(e => new
            {
                toolId = e.ToolId,
                effectId = e.EffectId,
                targetId = e.TargetId,
                sideEffect = e.SideEffect,
            }).ToArray(),
        });
        // Checked after serialization, so escaping and the effect list count toward the 16 KiB.
        if (Encoding.UTF8.GetByteCount(canonical) > 16 * 1024)
            throw new ArgumentException("Operator work exceeds the byte limit.");
        return new OperatorWorkContract(taskId, objective, normalized, sourceId,
            requiredLocalResult, Array.AsReadOnly(effects), canonical);
    }

    public static OperatorWorkContract Parse(string json)
    {
        // This size check bounds the input before parsing. Create checks again on the rebuilt
        // text.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 16 * 1024)
            throw new ArgumentException("Operator work JSON is empty or oversized.", nameof(json));
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Extra, duplicate or missing names are rejected here and again for each effect, because
        // JsonDocument keeps repeated property names.
        RequireFields(root, "version", "taskId", "objective", "parameters", "sourceId",
            "requiredLocalResult", "allowedEffects");
        // A non-number version makes GetInt32 throw InvalidOperationException rather than
        // ArgumentException. GetString does the same on a non-string value below.
        if (root.GetProperty("version").GetInt32() != CurrentVersion)
            throw new ArgumentException("Unknown operator work version.", nameof(json));
        var items = root.GetProperty("allowedEffects");
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 32)
            throw new ArgumentException("Invalid operator work effects.", nameof(json));
        var effects = new List<OperatorWorkEffect>();
        foreach (var item in items.EnumerateArray())
        {
            RequireFields(item, "toolId", "effectId", "targetId", "sideEffect");
            effects.Add(new OperatorWorkEffect(
                item.GetProperty("toolId").GetString()!,
                item.GetProperty("effectId").GetString()!,
                item.GetProperty("targetId").GetString()!,
                item.GetProperty("sideEffect").GetString()!));
        }
        // Because the values go through Create, CanonicalJson is rebuilt rather than copied from
        // the input.
        return Create(
            root.GetProperty("taskId").GetString()!,
            root.GetProperty("objective").GetString()!,
            root.GetProperty("parameters"),
            root.GetProperty("sourceId").GetString()!,
            root.GetProperty("requiredLocalResult").GetString()!,
            effects);
    }

    private static readonly HashSet<string> SideEffects = new(StringComparer.Ordinal)
    {
        "ReadOnly", "WritesLocal", "ExternalSend", "Destructive", "Exec",
    };

    /// <summary>
    /// For example, "crm:task-1.a_b" passes, while "task 1" or a non-ASCII letter fails.
    /// </summary>
    private static bool ValidId(string? value, int max)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= max
           && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or ':');

    private static void RequireFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Operator work must be an object.");
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !found.Add(property.Name))
                throw new ArgumentException("Operator work has an unknown or duplicate field.");
        }
        if (found.Count != names.Length)
            throw new ArgumentException("Operator work is missing a required field.");
    }

    /// <summary>
    /// Depth counts from 0 at the top-level object, so nesting through depth 12 is accepted and the
    /// next level throws.
    /// </summary>
    private static JsonElement Normalize(JsonElement value, int depth)
    {
        if (depth > 12) throw new ArgumentException("Operator work parameters are too deep.");
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before the stream is read. Reading inside this
        // block could see incomplete bytes.
        using (var writer = new Utf8JsonWriter(stream))
            WriteNormalized(writer, value, depth);
        using var document = JsonDocument.Parse(stream.ToArray());
        // Clone copies the element out so it stays valid after the document is disposed.
        return document.RootElement.Clone();
    }

    private static void WriteNormalized(Utf8JsonWriter writer, JsonElement value, int depth)
    {
        if (depth > 12) throw new ArgumentException("Operator work parameters are too deep.");
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var fields = value.EnumerateObject().ToArray();
                // Each object may have at most 64 fields and no repeated name. Arrays below are
                // also capped at 64 items.
                if (fields.Length > 64 || fields.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != fields.Length)
                    throw new ArgumentException("Operator work parameters contain duplicate or excess fields.");
                // Keys are written in ordinal order, so {"b":1,"a":2} becomes {"a":2,"b":1}. Array
                // elements keep their order.
                foreach (var field in fields.OrderBy(f => f.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(field.Name);
                    WriteNormalized(writer, field.Value, depth + 1);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                if (value.GetArrayLength() > 64)
                    throw new ArgumentException("Operator work parameter array is too large.");
                foreach (var item in value.EnumerateArray()) WriteNormalized(writer, item, depth + 1);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Undefined:
                throw new ArgumentException("Undefined operator work parameter.");
            default:
                // Strings, numbers, booleans and null are copied through in place.
                value.WriteTo(writer);
                break;
        }
    }
}
