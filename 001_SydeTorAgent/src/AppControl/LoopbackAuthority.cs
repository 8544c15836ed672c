using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// Host, origin and bearer checks shared by the loopback servers.
/// </summary>
internal static class LoopbackAuthority
{
    private static readonly string[] LoopbackNames = ["127.0.0.1", "localhost", "[::1]"];

    /// <summary>True when the Host header names a loopback address at exactly this port.</summary>
    public static bool IsLoopbackHost(string? host, int port) =>
        !string.IsNullOrWhiteSpace(host)
        && LoopbackNames.Any(name => string.Equals(host.Trim(), name + ":" + port, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the Origin is plain http on a loopback address at exactly this port.</summary>
    public static bool IsLoopbackOrigin(string origin, int port) =>
        LoopbackNames.Any(name => string.Equals(origin.Trim(), "http://" + name + ":" + port, StringComparison.OrdinalIgnoreCase));

    /// <summary>Compares "Bearer &lt;token&gt;" with the expected token in constant time.</summary>
    public static bool BearerMatches(string? authorization, byte[] token)
    {
        const string Scheme = "Bearer ";
        if (authorization is null || !authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        var presented = Encoding.UTF8.GetBytes(authorization[Scheme.Length..].Trim());
        return CryptographicOperations.FixedTimeEquals(presented, token);
    }
}
