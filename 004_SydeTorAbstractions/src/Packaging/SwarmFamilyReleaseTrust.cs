/*
 * A const string, so its value is inlined into the assemblies that reference it, and a new value
 * needs them rebuilt.
 */
namespace SydeTor.Abstractions.Packaging;

/// <summary>Embedded pinned Swarm release-signing public key.</summary>
public static class SwarmFamilyReleaseTrust
{
    /// <summary>
    /// CRLF-joined PEM text; keep the armor lines intact so PEM parsers can find the body.
    /// </summary>
    public const string PublisherPublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\r\n" +
        "2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\r\n" +
        "-----END PUBLIC KEY-----";
}
