/*
 * Builds the JSON request bodies for one image job (initialize, thread start and turn start) and
 * checks the thread-start response. Models and ids are validated by length and character set
 * before they go into requests. RequireThread expects the response to echo the model, provider,
 * approval policy, read-only sandbox and working directory that StartThread sent. ClientInputId
 * derives the turn's client message id from the thread id, so one thread always yields the same
 * id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.Services;

public static class CodexImageJobProtocol
{
    public static JsonObject Initialize() => new()
    {
        ["clientInfo"] = new JsonObject { ["name"] = "lanverel_image_job", ["version"] = "1.0" },
        ["capabilities"] = new JsonObject { ["experimentalApi"] = true },
    };
    public static JsonObject StartThread(string ownedDirectory, string nativeModel)
    {
        RequireModel(nativeModel);
        // Relative paths are rejected before GetFullPath, so cwd cannot resolve against the host's
        // current directory.
        if (!Path.IsPathFullyQualified(ownedDirectory)) throw new ArgumentException("An owned absolute job directory is required.");
        return new()
        {
            ["model"] = nativeModel, ["modelProvider"] = "openai", ["allowProviderModelFallback"] = false,
            ["cwd"] = Path.GetFullPath(ownedDirectory), ["approvalPolicy"] = "never", ["sandbox"] = "read-only", ["ephemeral"] = false,
            ["environments"] = new JsonArray(), ["selectedCapabilityRoots"] = new JsonArray(), ["runtimeWorkspaceRoots"] = new JsonArray(), ["dynamicTools"] = new JsonArray(),
            ["developerInstructions"] = "This is one image-generation job. Generate one original image from the user's prompt, then finish. No local reference images or edits, files, shell, apps, plugins, MCP, browser, permission requests, other agents or other tasks are admitted. Use only the native image-generation tool. Do not repeat generation after an error or unavailable result. Do not create reports or code. The host will validate the exact original pixels.",
        };
    }
    public static JsonObject StartTurn(string threadId, string nativeModel, string prompt)
    {
        RequireId(threadId); RequireModel(nativeModel);
        // The prompt must be 1 to 32,000 characters and not whitespace-only.
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 32_000) throw new ArgumentException("A bounded image prompt is required.");
        return new()
        {
            ["threadId"] = threadId, ["model"] = nativeModel, ["approvalPolicy"] = "never", ["clientUserMessageId"] = ClientInputId(threadId),
            ["environments"] = new JsonArray(),
            ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }),
        };
    }
    public static void RequireThread(JsonElement response, string ownedDirectory, string nativeModel)
    {
        RequireModel(nativeModel);
        // networkAccess and instructionSources are optional: if absent they pass, and if present
        // they must be false or an empty array. A missing required property makes GetProperty
        // throw KeyNotFoundException instead. Unlike SamePath, cwd is compared without trimming
        // trailing separators.
        if (response.GetProperty("model").GetString() != nativeModel || response.GetProperty("modelProvider").GetString() != "openai"
            || response.GetProperty("approvalPolicy").GetString() != "never" || response.GetProperty("sandbox").GetProperty("type").GetString() != "readOnly"
            || response.GetProperty("sandbox").TryGetProperty("networkAccess", out var networkAccess) && networkAccess.ValueKind != JsonValueKind.False
            || response.TryGetProperty("instructionSources", out var instructionSources) && instructionSources.GetArrayLength() > 0
            || !Path.GetFullPath(response.GetProperty("cwd").GetString()!).Equals(Path.GetFullPath(ownedDirectory), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new UnauthorizedAccessException("The image thread did not retain its exact admitted route and directory.");
        // The thread id is checked only after the route fields match.
        RequireId(response.GetProperty("thread").GetProperty("id").GetString()!);
    }
    public static void RequireId(string? value)
    {
        // The id must be 1 to 160 characters of ASCII letters, digits, '-' or '_'. A null value
        // fails the pattern.
        if (value is not { Length: > 0 and <= 160 } || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new InvalidDataException("The native image identity is invalid.");
    }
    public static string ClientInputId(string threadId)
    {
        RequireId(threadId);
        // For example, thread "abc_1" gives "lanverel-image-abc_1".
        return "lanverel-image-" + threadId;
    }
    private static void RequireModel(string value)
    {
        // Also allows '.' and rejects exactly "default" and "auto"; the check is case-sensitive,
        // so "Auto" passes.
        if (value is not { Length: > 0 and <= 160 } || value is "default" or "auto" || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_'))
            throw new ArgumentException("Keep the exact selected native model for this image job.");
    }
}
/// <summary>
/// JsonIgnore keeps the saved path and base64 payload out of serialized JSON, and ToString prints
/// only the three ids.
/// </summary>
public sealed record CodexImageJobOutput(string ThreadId, string TurnId, string ItemId, [property: System.Text.Json.Serialization.JsonIgnore] string SavedPath, [property: System.Text.Json.Serialization.JsonIgnore] string InlineBase64)
{
    public override string ToString() => $"Image output {ThreadId}/{TurnId}/{ItemId}";
}
