using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// A server entry in a client's launch block.
/// </summary>
/// <param name="Name">
/// The entry's name under <c>mcpServers</c>.
/// </param>
/// <param name="Entry">
/// What launches it.
/// </param>
/// <param name="Properties">
/// The raw entry, when it is available.
/// </param>
public sealed record McpServersDocumentEntry(
    string Name,
    McpServerLaunchEntry Entry,
    JsonObject? Properties = null)
{
    /// <summary>
    /// Whether the raw entry holds <c>true</c> under <paramref name="name"/>.
    /// </summary>
    public bool Flag(string name)
    {
        // A missing key, an object or an array gives null here. A JSON string such as "true" is
        // not a boolean, so TryGetValue fails and the flag reads false.
        var value = Properties?[name] as JsonValue;

        return value is not null && value.TryGetValue(out bool marked) && marked;
    }
}

/// <summary>
/// What was found in a client's <c>mcpServers</c> file.
/// </summary>
/// <param name="IsValid">
/// Whether the file was read; otherwise <see cref="Problem"/> explains why.
/// </param>
/// <param name="Problem">
/// The reason the file could not be used, for the user to act on.
/// </param>
/// <param name="Servers">
/// Every recognized server entry in the file.
/// </param>
public sealed record McpServersDocument(
    bool IsValid,
    string? Problem,
    IReadOnlyList<McpServersDocumentEntry> Servers);
