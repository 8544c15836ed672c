using System.Net;
using System.Net.Sockets;

namespace SydeTor.Services.Http;

/// <summary>Host-IP classification for SSRF guards on outbound requests (loopback, RFC1918, cloud metadata, link-local).</summary>
public static class PublicAddressGuard
{
    /// <summary>True if the host resolves to any blocked address. Fails closed (returns true) when resolution fails, unless <paramref name="blockUnresolvable"/> is false.</summary>
    public static async Task<bool> IsBlockedHostAsync(Uri uri, CancellationToken ct = default, bool blockLoopback = true, bool blockUnresolvable = true)
    {
        var host = uri.Host;
        System.Net.IPAddress[] addrs;
        // IP literals skip DNS, so only the literal address itself is classified.
        if (IPAddress.TryParse(host, out var literal))
        {
            addrs = new[] { literal };
        }
        else
        {
            // Any lookup failure, including cancellation, returns blockUnresolvable instead of
            // throwing.
            try { addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false); }
            catch { return blockUnresolvable; }
        }
        // One non-public address among all the resolved ones blocks the host. An empty list yields
        // false.
        return addrs.Any(ip => IsNonPublic(ip, blockLoopback));
    }

    /// <summary>True for addresses that are not publicly routable (callers control loopback).</summary>
    public static bool IsNonPublic(System.Net.IPAddress ip, bool blockLoopback = true)
    {
        if (blockLoopback && IPAddress.IsLoopback(ip)) return true;
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            if (b[0] is 10 or 0) return true; // 10.0.0.0/8, 0.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true; // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true; // link-local + AWS/GCP metadata (169.254.169.254)
            if (b[0] == 100 && b[1] is >= 64 and < 128) return true; // 100.64.0.0/10 CGNAT
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (b.All(x => x == 0)) return true; // :: unspecified
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal) return true;
            if (ip.IsIPv4MappedToIPv6) return IsNonPublic(ip.MapToIPv4(), blockLoopback);
        }
        // IPv6 loopback is caught only by the IsLoopback check above.
        return false;
    }
}
