/*
 * Holds a checked set of operator-work tools and result kinds, and tests work contracts against
 * it. The constructor validates every registration once. After that, Effect builds the expected
 * effect for a tool, Supports compares a contract's allowed effects with those expected effects,
 * and Describe snapshots everything into a versioned catalog with JSON input schemas and module
 * version ids. OperatorWorkArtifactRefreshPolicy accepts a newer catalog JSON only if it equals
 * the stored one after each module version id is swapped through a verified map.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.AgentWork;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Business;

/// <summary>
/// TargetKind decides whether Effect targets the work's source id or the partition.
/// </summary>
public sealed record OperatorWorkToolAdapter(string ToolId, string EffectId, ToolSideEffect SideEffect, OperatorWorkTargetKind TargetKind, Type InputType);
/// <summary>
/// FirstToolId must be one of RequiredToolIds. Optional ids must be registered tools and must not
/// repeat a required id.
/// </summary>
public sealed record OperatorWorkResultAdapter(string Kind, string FirstToolId, IReadOnlyList<string> RequiredToolIds, IReadOnlyList<string>? OptionalToolIds = null);

public sealed class OperatorWorkAdapterRegistry
{
    private readonly OperatorWorkToolAdapter[] tools;
    private readonly OperatorWorkResultAdapter[] results;

    /// <summary>
    /// Equal counts plus every result kind being present with a non-blank value means proofKinds
    /// has no extra keys. The emitted catalog always carries schema version 1.
    /// </summary>
    public OperatorWorkAdapterCatalog Describe(IReadOnlyDictionary<string, string> proofKinds)
    {
        if (proofKinds.Count != results.Length || results.Any(r => !proofKinds.TryGetValue(r.Kind, out var kind) || string.IsNullOrWhiteSpace(kind))) throw new ArgumentException("Every registered result requires its exact canonical proof adapter.");
        return new(1, tools.Select(t => new OperatorWorkToolDescriptor(t.ToolId, t.EffectId, t.SideEffect.ToString(), t.TargetKind.ToString(), new OperatorWorkInputDescriptor(t.InputType.AssemblyQualifiedName!, SydeTor.Agent.Catalog.ToolSchemaGenerator.Generate(t.InputType).ToJsonString(), t.InputType.Module.ModuleVersionId))).ToArray(), results.Select(r => new OperatorWorkResultDescriptor(r.Kind, r.FirstToolId, r.RequiredToolIds.ToArray(), r.OptionalToolIds?.ToArray() ?? Array.Empty<string>(), proofKinds[r.Kind]))
            .ToArray());
    }
    public OperatorWorkAdapterRegistry(IEnumerable<OperatorWorkToolAdapter> tools, IEnumerable<OperatorWorkResultAdapter> results)
    {
        this.tools = tools.ToArray();
        // The with-copies give the registry its own arrays, so later changes to the caller's lists
        // do not alter it.
        this.results = results.Select(r => r with { RequiredToolIds = r.RequiredToolIds.ToArray(), OptionalToolIds = r.OptionalToolIds?.ToArray() }).ToArray();
        // Any blank id, undefined enum value, null input type, duplicate tool id or result kind
        // (ordinal), or result that breaks the record's rules fails the whole construction.
        if (this.tools.Any(t => string.IsNullOrWhiteSpace(t.ToolId) || string.IsNullOrWhiteSpace(t.EffectId) || !Enum.IsDefined(t.SideEffect) || !Enum.IsDefined(t.TargetKind) || t.InputType is null)
            || this.tools.Select(t => t.ToolId).Distinct(StringComparer.Ordinal).Count() != this.tools.Length
            || this.results.Select(r => r.Kind).Distinct(StringComparer.Ordinal).Count() != this.results.Length
            || this.results.Any(r => !(!string.IsNullOrWhiteSpace(r.Kind) && r.RequiredToolIds.Contains(r.FirstToolId, StringComparer.Ordinal) && r.RequiredToolIds.Count > 0 && r.RequiredToolIds.Distinct(StringComparer.Ordinal).Count() == r.RequiredToolIds.Count && !r.RequiredToolIds.Any(id => this.tools.All(t => t.ToolId != id))
                && (r.OptionalToolIds is null || (r.OptionalToolIds.Distinct(StringComparer.Ordinal).Count() == r.OptionalToolIds.Count
                && !r.OptionalToolIds.Any(id => this.tools.All(t => t.ToolId != id) || r.RequiredToolIds.Contains(id, StringComparer.Ordinal))))))) throw new ArgumentException("Unique complete typed tool/effect/result registrations are required.");
    }
    public OperatorWorkEffect? Effect(string toolId, string source, string partition)
    {
        // A blank source or partition gives null, which makes Supports reject the contract.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(partition)) return null;
        // Tool ids are unique after construction, so SingleOrDefault cannot throw here.
        var t = tools.SingleOrDefault(t => t.ToolId == toolId);
        // Example: for a Source-kind tool with source "s1" and partition "p1", the target is "s1".
        return t is null ? null : new OperatorWorkEffect(toolId, t.EffectId, t.TargetKind == OperatorWorkTargetKind.Source ? source : partition, t.SideEffect.ToString());
    }
    public bool Supports(OperatorWorkContract work, string partition)
    {
        var result = results.SingleOrDefault(r => r.Kind == work.RequiredLocalResult);
        // Each allowed effect must equal, by record equality, the effect this registry would build
        // and belong to the result's tools. Every required tool's effect must also be present. An
        // empty list is rejected.
        return result is not null && work.AllowedEffects.Count > 0 && work.AllowedEffects.All(e => e == Effect(e.ToolId, work.SourceId, partition) && (result.RequiredToolIds.Contains(e.ToolId, StringComparer.Ordinal) || result.OptionalToolIds?.Contains(e.ToolId, StringComparer.Ordinal) == true))
            && result.RequiredToolIds.All(id => work.AllowedEffects.Contains(Effect(id, work.SourceId, partition)));
    }
    public bool ValidInput(string toolId, object? input)
    {
        var tool = tools.SingleOrDefault(t => t.ToolId == toolId);
        // The type match is exact, so a subclass of the registered input type is refused.
        return tool is not null && input is not null && input.GetType() == tool.InputType;
    }
    /// <summary>
    /// The side effect is compared by its enum name string.
    /// </summary>
    public bool RegisteredReceipt(string toolId, string sideEffect) => tools.Any(t => t.ToolId == toolId && t.SideEffect.ToString() == sideEffect);
    public IReadOnlyList<string> RegisteredToolIds(ToolSideEffect sideEffect) => tools.Where(t => t.SideEffect == sideEffect).Select(t => t.ToolId).ToArray();
    public IReadOnlyList<OperatorWorkResultTool> FirstTools => results.Select(r => new OperatorWorkResultTool(r.Kind, r.FirstToolId)).ToArray();
}

public static class OperatorWorkArtifactRefreshPolicy
{
    public const string Version = "operator-work-exact-module-refresh-v1";
    public static bool Matches(JsonElement original, JsonElement current, IReadOnlyDictionary<Guid, Guid> verifiedModuleMap)
    {
        try
        {
            // Duplicate property names anywhere, a map outside 1 to 8 entries, or an empty guid on
            // either side all reject the refresh.
            if (!(Unique(original) && Unique(current)) || verifiedModuleMap.Count is < 1 or > 8 || verifiedModuleMap.Any(pair => pair.Key == Guid.Empty || pair.Value == Guid.Empty)) return false;
            var root = JsonNode.Parse(original.GetRawText())!.AsObject();
            // The stored copy is parsed into a mutable node tree so module ids can be rewritten in
            // place.
            if (root["schemaVersion"]!.GetValue<int>() != 1 || current.GetProperty("schemaVersion").GetInt32() != 1) return false;
            var tools = root["tools"]!.AsArray();
            if (tools.Count is < 1 or > 128) return false;
            foreach (var tool in tools)
            {
                var input = tool!["inputDescriptor"]!.AsObject();
                var oldId = input["assemblyModuleVersionId"]!.GetValue<Guid>();
                // Every tool's old module id must be mapped. One unmapped tool fails the whole
                // comparison.
                if (!verifiedModuleMap.TryGetValue(oldId, out var newId)) return false;
                input["assemblyModuleVersionId"] = JsonValue.Create(newId);
            }
            // After rewriting, even a single differing field in the schema or tool list makes the
            // result false.
            return JsonElement.DeepEquals(JsonSerializer.SerializeToElement(root), current);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or NullReferenceException) { return false; }
    }
    /// <summary>
    /// Names are compared ignoring case, so "id" and "Id" in one object count as duplicates. Nested
    /// objects and arrays are checked recursively.
    /// </summary>
    public static bool Unique(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == element.EnumerateObject().Count() && element.EnumerateObject().All(p => Unique(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().All(Unique),
        _ => true
    };
}
