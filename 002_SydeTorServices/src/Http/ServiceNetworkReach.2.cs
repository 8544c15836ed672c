namespace SydeTor.Services.Http;

/// <summary>
/// What kinds of remote networks a service HTTP client may contact.
/// </summary>
public enum ServiceNetworkReach
{
    /// <summary>
    /// Reject loopback, RFC1918 (10/8, 172.16/12, 192.168/16), link-local, CGNAT (100.64/10), automatic private and IPv6 ULA.
    /// Public internet only — safest default for untrusted agent-driven calls.
    /// </summary>
    PublicOnly = 0,

    /// <summary>
    /// Allow loopback only (IPv4 127.0.0.0/8 and IPv6 ::1). Use for same-host sidecars (for example a local TTS server).
    /// </summary>
    PublicAndLoopback = 1,

    /// <summary>No destination validation. Only for fully trusted operator-authored use cases.</summary>
    Unrestricted = 2,
}
