/*
 * Describes tool adapters and the result kinds they can fulfil, then admits a work request against
 * that catalogue. CanonicalJson and Sha256 give an order-independent fingerprint of the catalogue.
 * Resolve first checks the catalogue's own shape, then finds the result for the request. It then
 * rebuilds each tool's effect for this request and partition and compares it with the effects the
 * request allows.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.AgentWork;
namespace SydeTor.Agent.Business;
/// <summary>Versioned machine declaration independent of an individual work request.</summary>
public sealed record OperatorWorkInputDescriptor(
    string TypeName,
    string SchemaJson,
    Guid AssemblyModuleVersionId);

/// <summary>Derived Zone B capability metadata for one code-tools adapter file.</summary>
public sealed record OperatorWorkToolDescriptor(
    string ToolId,
    string EffectId,
    string SideEffect,
    string TargetKind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    OperatorWorkInputDescriptor? InputDescriptor = null);

/// <summary>Derived result/tool requirements for one exact local closure kind.</summary>
public sealed record OperatorWorkResultDescriptor(
    string Kind,
    string FirstToolId,
    IReadOnlyList<string> RequiredToolIds,
    IReadOnlyList<string> OptionalToolIds,
    string CanonicalProofKind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    OperatorWorkResourceProjection? ResourceProjection = null);

/// <summary>Deterministic catalogue compiled from code-defined Zone B adapter artifacts.</summary>
public sealed record OperatorWorkAdapterCatalog(
    int SchemaVersion,
    IReadOnlyList<OperatorWorkToolDescriptor> Tools,
    IReadOnlyList<OperatorWorkResultDescriptor> Results)
{
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 bytes of CanonicalJson, so catalogues that differ only
    /// in list order hash the same.
    /// </summary>
    [JsonIgnore]
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson)));

    /// <summary>
    /// Sorts tools, results and each result's id lists ordinally before serializing with Web
    /// defaults, so input order never changes the text.
    /// </summary>
    [JsonIgnore]
    public string CanonicalJson => JsonSerializer.Serialize(new
    {
        SchemaVersion,
        Tools = Tools.OrderBy(t => t.ToolId, StringComparer.Ordinal).ToArray(),
        Results = Results.OrderBy(r => r.Kind, StringComparer.Ordinal)
            .Select(r => r with
            {
                RequiredToolIds = r.RequiredToolIds.Order(StringComparer.Ordinal).ToArray(),
                OptionalToolIds = r.OptionalToolIds.Order(StringComparer.Ordinal).ToArray()
            }).ToArray()
    }, WebJson);

    /// <summary>Resolves request-bound write targets and checks fulfilment is statically possible.</summary>
    public OperatorWorkResultDescriptor? Resolve(OperatorWorkContract work, string partition)
    {
        // Rejecting duplicate ToolIds and Kinds here also keeps the SingleOrDefault calls below
        // from throwing on several matches.
        if (SchemaVersion != 1 || Tools.Count is < 1 or > 128 || Results.Count is < 1 or > 128
            || Tools.Select(t => t.ToolId).Distinct(StringComparer.Ordinal).Count() != Tools.Count
            || Results.Select(r => r.Kind).Distinct(StringComparer.Ordinal).Count() != Results.Count)
            return null;
        // Matching is exact ordinal string equality; an unknown kind yields null.
        var result = Results.SingleOrDefault(r => r.Kind == work.RequiredLocalResult);
        // A result is usable only if FirstToolId is one of its required tools and no id is
        // repeated or is both required and optional.
        if (result is null || string.IsNullOrWhiteSpace(result.CanonicalProofKind)
            || !result.RequiredToolIds.Contains(result.FirstToolId, StringComparer.Ordinal)
            || result.RequiredToolIds.Count == 0
            || result.RequiredToolIds.Distinct().Count() != result.RequiredToolIds.Count
            || result.OptionalToolIds.Distinct().Count() != result.OptionalToolIds.Count
            || result.RequiredToolIds.Intersect(result.OptionalToolIds).Any())
            return null;
        // Every allowed effect must be admissible, and every required tool's rebuilt effect must
        // be among the allowed effects.
        if (work.AllowedEffects.Count <= 0 || !work.AllowedEffects.All(IsStaticallyAdmitted)
            || !result.RequiredToolIds.All(id => ResolveEffect(id) is { } e && work.AllowedEffects.Contains(e)))
            return null;
        return result;

        // Builds the effect a tool would have for this request, or null for an unknown tool or
        // TargetKind.
        OperatorWorkEffect? ResolveEffect(string id)
        {
            var tool = Tools.SingleOrDefault(t => t.ToolId == id);
            // "Source" targets work.SourceId and "Partition" targets the partition argument, so
            // the same tool gives different effects per request.
            return tool?.TargetKind switch
            {
                "Source" => new OperatorWorkEffect(id, tool.EffectId, work.SourceId, tool.SideEffect),
                "Partition" => new OperatorWorkEffect(id, tool.EffectId, partition, tool.SideEffect),
                _ => null
            };
        }
        // An allowed effect passes only if it equals, via ==, the catalogue-built effect, names a
        // tool of this result and is ReadOnly or WritesLocal.
        bool IsStaticallyAdmitted(OperatorWorkEffect e)
            => e == ResolveEffect(e.ToolId) && (result.RequiredToolIds.Contains(e.ToolId) || result.OptionalToolIds.Contains(e.ToolId))
                && e.SideEffect is "ReadOnly" or "WritesLocal";
    }
    /// <summary>
    /// Web defaults name the JSON properties in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
}
