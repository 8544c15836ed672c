/*
 * Wraps one tool found on an MCP connection as a skill that exposes a single "Invoke" function,
 * with its parameters read from the tool's JSON input schema. Execution passes the context
 * parameters as arguments to the connector manager, using the stored connection id and tool name.
 * The tool's result, or any thrown exception, becomes a timed SkillResult stamped with this
 * skill's id.
 */
using System.Diagnostics;
using System.Text.Json;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Adapts an MCP tool into a SydeTor ISkill, allowing external MCP tools
/// to be discovered and invoked through the standard skill pipeline.
/// </summary>
public class McpBridgedSkill : SkillBase
{
    private readonly Guid _connectionId;
    private readonly McpToolInfo _toolInfo;
    private readonly IMcpConnectorManager _connectorManager;

    public McpBridgedSkill(Guid connectionId, McpToolInfo toolInfo, IMcpConnectorManager connectorManager)
    {
        _connectionId = connectionId;
        _toolInfo = toolInfo;
        _connectorManager = connectorManager;
    }

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, so a tool named search
    /// gives "mcp.&lt;32 hex digits&gt;.search", and the same tool name on two connections yields
    /// two distinct ids.
    /// </summary>
    public override string SkillId => $"mcp.{_connectionId:N}.{_toolInfo.Name}";

    public override string Name => _toolInfo.Name;

    public override string Description => _toolInfo.Description ?? $"MCP tool: {_toolInfo.Name}";

    public override SkillCategory Category => SkillCategory.External;

    public override SkillTrustLevel TrustLevel => SkillTrustLevel.Verified;

    public override IReadOnlyList<string> Keywords => ["mcp", "external", _toolInfo.Name];

    public override IEnumerable<SkillFunction> GetFunctions()
    {
        yield return new SkillFunction
        {
            Name = "Invoke",
            Description = _toolInfo.Description ?? $"Invoke MCP tool '{_toolInfo.Name}'",
            Parameters = ParseParametersFromSchema(_toolInfo.InputSchemaJson),
            ReturnType = "string"
        };
    }

    public override async Task<SkillResult> ExecuteAsync(
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // If the parameters repeat a key, ToDictionary throws, and the catch below turns that
            // into a failed result.
            var arguments = context.Parameters.ToDictionary(kv => kv.Key, kv => kv.Value);

            var mcpResult = await _connectorManager.InvokeToolAsync(
                _connectionId, _toolInfo.Name, arguments, ct);

            sw.Stop();

            // A tool-reported error becomes a failure whose message is the tool's content. Thrown
            // exceptions instead reach the catch, which adds the full exception text.
            if (mcpResult.IsError)
            {
                return SkillResult.Fail(mcpResult.Content) with
                {
                    SkillId = SkillId,
                    FunctionName = functionName,
                    ExecutionTime = sw.Elapsed
                };
            }

            return SkillResult.Ok(mcpResult.Content, sw.Elapsed) with
            {
                SkillId = SkillId,
                FunctionName = functionName
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Cancellation through ct also lands here as a failed result rather than propagating.
            return SkillResult.Fail(ex.Message, ex.ToString()) with
            {
                SkillId = SkillId,
                FunctionName = functionName,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    /// <summary>
    /// For {"properties":{"q":{"type":"string"},"n":{"type":"integer"}},"required":["q"]} this
    /// yields a required string q and an optional integer n. Schemas that are empty, lack
    /// "properties" or fail to parse give no parameters.
    /// </summary>
    private static List<SkillParameter> ParseParametersFromSchema(string inputSchemaJson)
    {
        if (string.IsNullOrWhiteSpace(inputSchemaJson))
            return [];

        try
        {
            using var doc = JsonDocument.Parse(inputSchemaJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("properties", out var properties))
                return [];

            // Matching ignores case, so "Q" in the required list marks property "q" as required.
            var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("required", out var reqArray))
            {
                // If "required" is not an array, or a description is not a string, the call
                // throws, and the catch discards every parameter rather than just that detail.
                foreach (var r in reqArray.EnumerateArray())
                {
                    if (r.GetString() is { } name)
                        required.Add(name);
                }
            }

            return properties.EnumerateObject().Select(prop =>
            {
                var desc = "";
                var type = "string";

                if (prop.Value.TryGetProperty("description", out var d))
                    desc = d.GetString() ?? "";

                // Only a string "type" is kept, so an array form such as ["string","null"] falls
                // back to "string".
                if (prop.Value.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                    type = t.GetString() ?? "string";

                return new SkillParameter
                {
                    Name = prop.Name,
                    Type = type,
                    Description = desc,
                    IsRequired = required.Contains(prop.Name)
                };
            }).ToList();
        }
        catch
        {
            return [];
        }
    }
}
