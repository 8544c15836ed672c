namespace SydeTor.Services.Http;

/// <summary>Network reach for service calls. Default keeps public routing with loopback only on that service client, never globally.</summary>
public enum ServiceNetworkReach
{
    /// <summary>
    /// PublicOnly is the first member, so a default-initialized value is PublicOnly.
    /// </summary>
    PublicOnly,
    PublicAndLoopback,
    /// <summary>Public routes may bind and use RFC1918/10/172/192.168; loopback still never leaves that client's construction site.</summary>
    Unrestricted
}
