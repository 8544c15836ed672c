/*
 * Holds client options (allowed hosts, loopback flag) and pairs a client id URL with its document
 * to derive a display name.
 */
using Microsoft.Extensions.Caching.Memory;
using SydeTor.Abstractions.OAuth;
namespace SydeTor.Mcp.OAuth;
public sealed class RemoteOAuthClientOptions
{
    public string[] AllowedClientHosts { get; set; } = [];
    public bool AllowLoopbackClients { get; set; }
}

public sealed record RemoteOAuthClient(Uri ClientIdUrl, OAuthClientIdDocument Document)
{
    public string DisplayName => Document.DisplayName(ClientIdUrl);
}
