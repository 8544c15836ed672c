using System.Net;
using System.Net.Sockets;

namespace SydeTor.Abstractions.Networking;

/// <summary>
/// Classifies addresses as public or not, and builds HTTP handlers that connect only to the
/// address classes a caller allows. The check runs on the address actually dialled, after DNS
/// resolution, so a public name that resolves to a private address is refused.
/// </summary>
public static class PublicNetworkAddress
{
    /// <summary>
    /// A handler whose connections reach public addresses only, plus loopback, unspecified or
    /// private/local addresses when the matching flag allows them. Redirects are followed only
    /// when <paramref name="allowRedirects"/> is true.
    /// </summary>
    public static SocketsHttpHandler CreateGuardedHandler(
        bool allowLoopback = false,
        bool allowRedirects = false,
        bool allowUnspecifiedAddress = false,
        bool allowPrivateOrLocal = false)
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = allowRedirects,
            UseProxy = false,
            ConnectCallback = async (context, ct) =>
            {
                var addresses = IPAddress.TryParse(context.DnsEndPoint.Host, out var literal)
                    ? [literal]
                    : await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct).ConfigureAwait(false);
                var allowed = addresses.FirstOrDefault(address => IsAllowed(address, allowLoopback, allowUnspecifiedAddress, allowPrivateOrLocal))
                    ?? throw new HttpRequestException($"Connection to {context.DnsEndPoint.Host} was refused: it does not resolve to a permitted public address.");

                var socket = new Socket(allowed.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(allowed, context.DnsEndPoint.Port), ct).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
    }

    /// <summary>
    /// True for a globally routable unicast address: not loopback, unspecified, private,
    /// shared (CGNAT), link-local, unique-local, multicast or broadcast.
    /// </summary>
    public static bool IsPublic(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || IsUnspecified(address)) return false;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return !(b[0] == 0
                || b[0] == 10
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || b[0] >= 224);
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return !(address.IsIPv6LinkLocal
                || address.IsIPv6SiteLocal
                || address.IsIPv6Multicast
                || (b[0] & 0xFE) == 0xFC);
        }

        return false;
    }

    private static bool IsUnspecified(IPAddress address) =>
        address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    private static bool IsAllowed(IPAddress address, bool allowLoopback, bool allowUnspecified, bool allowPrivateOrLocal)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return allowLoopback || allowPrivateOrLocal;
        if (IsUnspecified(address)) return allowUnspecified;
        return IsPublic(address) || allowPrivateOrLocal;
    }
}
