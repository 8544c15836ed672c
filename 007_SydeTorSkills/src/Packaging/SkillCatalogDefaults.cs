/*
 * Two compile-time constants, a catalog address and a PEM public key; because they are const,
 * their values are copied into calling assemblies at build time.
 */
namespace SydeTor.Skills.Packaging;

/// <summary>
/// Hardcoded defaults for the official skill catalog.
/// </summary>
public static class SkillCatalogDefaults
{
    public const string CatalogUrl = "https://skills-catalog.example/skills/catalog";

    /// <summary>
    /// Full PEM text with its marker lines and CRLF line ends, not bare base64.
    /// </summary>
    public const string PublisherPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\r\n" +
        "2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\r\n" +
        "-----END PUBLIC KEY-----";
}
