namespace SydeTor.Vibes.Sharing;

/// <summary>
/// The marketplace's built-in defaults: the catalog manifest URL and the pinned publisher key.
/// </summary>
public static class VibeCatalogDefaults
{
    /// <summary>
    /// Default address of the catalog manifest.
    /// </summary>
    public const string ManifestUrl = "https://catalog.example/api/vibes/catalog";
    /// <summary>
    /// The PEM text is built with CRLF line breaks between its header, body lines and footer; keep
    /// them when editing, or the key text changes.
    /// </summary>
    public const string PublisherPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\r\n" +
        "2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\r\n" +
        "-----END PUBLIC KEY-----";
}
