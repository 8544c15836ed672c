/*
 * Holds a client's published metadata as System.Text.Json deserializes it, with each property
 * bound to its snake_case JSON name. Parse turns malformed JSON into null instead of throwing, so
 * the policy's null check reports an unreadable document. DisplayName builds consent text from
 * client_name plus the client_id host.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.OAuth;

/// <summary>
/// OAuth Client ID Metadata Document (draft-ietf-oauth-client-id-metadata-document):
/// a public client identifies itself by hosting this JSON at an https URL,
/// and that URL is its client_id at the authorization server.
/// <see cref="OAuthClientIdPolicy.ValidateDocument"/> checks a document
/// against the parameters of <em>this</em> authorization request.
/// </summary>
public sealed record OAuthClientIdDocument
{
    /// <summary>
    /// Parses a document; null when the JSON is malformed.
    /// </summary>
    public static OAuthClientIdDocument? Parse(string json)
    {
        // Only JsonException is caught. The JSON literal null also deserializes to null and so
        // reaches the same refusal.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<OAuthClientIdDocument>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A consent-screen display name: the document's client_name, else the
    /// client_id host. Never a substitute for identity — the URL is
    /// authoritative.
    /// </summary>
    public string DisplayName(Uri clientIdUrl) =>
        string.IsNullOrWhiteSpace(ClientName) ? clientIdUrl.Host : $"{ClientName.Trim()} ({clientIdUrl.Host})";

    /// <summary>
    /// Defaults to empty rather than null, so a document without client_id simply fails the ordinal
    /// match against its URL.
    /// </summary>
    [JsonPropertyName("client_id")]
    public string ClientId { get; init; } = "";

    [JsonPropertyName("client_name")]
    public string? ClientName { get; init; }

    [JsonPropertyName("client_uri")]
    public string? ClientUri { get; init; }

    [JsonPropertyName("logo_uri")]
    public string? LogoUri { get; init; }

    [JsonPropertyName("redirect_uris")]
    public string[]? RedirectUris { get; init; }

    [JsonPropertyName("token_endpoint_auth_method")]
    public string? TokenEndpointAuthMethod { get; init; }

    [JsonPropertyName("token_endpoint_auth_methods_supported")]
    public string[]? TokenEndpointAuthMethodsSupported { get; init; }

    [JsonPropertyName("grant_types")]
    public string[]? GrantTypes { get; init; }

    [JsonPropertyName("response_types")]
    public string[]? ResponseTypes { get; init; }
}
