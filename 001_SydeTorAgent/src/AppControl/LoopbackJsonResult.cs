using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// HTTP status and JSON body a <see cref="LoopbackJsonEndpoint"/> handler answers with.
/// </summary>
public sealed record LoopbackJsonResult(int Status, JsonNode Body)
{
    public static LoopbackJsonResult Ok(JsonNode body) => new(200, body);

    public static LoopbackJsonResult Fail(int status, string message) =>
        new(status, new JsonObject { ["error"] = message });
}
