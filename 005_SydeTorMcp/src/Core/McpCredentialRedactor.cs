using ModelContextProtocol;
using SydeTor.Mcp.Models;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Removes configured credential values and their URI-escaped and Base64 forms from
/// connection and relayed MCP output.
/// </summary>
internal sealed class McpCredentialRedactor
{
    readonly string[] _known;

    /// <summary>
    /// Empty values are dropped so Replace never gets an empty search string; sorting longest first
    /// makes a secret that contains a shorter one be replaced whole, not partially.
    /// </summary>
    public McpCredentialRedactor(IEnumerable<string> secrets) => _known =
        [.. secrets.Where(s => !string.IsNullOrEmpty(s))
            .SelectMany(s => new[]
            {
                s,
                Uri.EscapeDataString(s),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(s))
            })
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length)];

    public static McpCredentialRedactor FromOptions(McpConnectorOptions options)
    {
        // ApiKey is trimmed and may be null; the null is removed by the constructor's empty-value
        // filter.
        var secrets = new List<string> { options.ApiKey?.Trim()! };
        foreach (var (key, value) in options.Headers ?? [])
        {
            secrets.Add(value);
            // For an Authorization header the credential after the scheme is added too, e.g.
            // "Bearer abc" also yields "abc", so a reflected bare token is caught.
            if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                var i = value.IndexOf(' ');
                if (i >= 0) secrets.Add(value[(i + 1)..].Trim());
            }
        }
        return new(secrets);
    }

    public string Redact(string text)
    {
        foreach (var secret in _known)
        {
            text = text.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Provider SDK exceptions can echo configured credentials. An exception that carries
    /// none is returned as it is; otherwise a replacement with a redacted message is returned.
    /// </summary>
    public Exception SafeException(Exception error)
    {
        // Checks the full ToString, including stack and inner exceptions, but a replacement keeps
        // only the redacted Message and drops the inner chain.
        var clean = Redact(error.ToString()) == error.ToString();
        return clean ? error : new InvalidOperationException(Redact(error.Message));
    }

    /// <summary>
    /// MCP tool output can echo secrets supplied by the caller. Sanitising a deep copy keeps
    /// the user-facing result intact while removing newly reflected or encoded credentials.
    /// </summary>
    public T Sanitize<T>(T result)
    {
        // No secrets means no work; otherwise the result round-trips through JSON so every string,
        // nested or not, passes through Redact.
        if (_known.Length == 0) return result;
        var node = JsonSerializer.SerializeToNode(result, McpJsonUtilities.DefaultOptions)!;
        return JsonSerializer.Deserialize<T>(
            Clean<T>(node), McpJsonUtilities.DefaultOptions)!;
    }

    /// <summary>
    /// Property names are redacted as well as values; non-string leaves are deep-cloned because a
    /// JsonNode cannot have two parents.
    /// </summary>
    JsonNode Clean<T>(JsonNode current) => current switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => JsonValue.Create(Redact(text)),
        JsonArray array => new JsonArray([.. array.Select(Clean<T>)]),
        JsonObject obj => new JsonObject(obj.Select(pair =>
            new KeyValuePair<string, JsonNode?>(Redact(pair.Key), Clean<T>(pair.Value!)))),
        _ => current?.DeepClone()
    };
}
