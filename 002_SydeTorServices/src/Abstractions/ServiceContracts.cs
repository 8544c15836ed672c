using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Abstractions;

/// <summary>The raw request a kind adapter dispatches — the wire shape, not the raw secret.</summary>
public sealed record ServiceHttpRequest(
    string Method,
    string Url,
    IReadOnlyDictionary<string, string>? Headers = null,
    string? Body = null,
    bool AllowRedirects = true,
    byte[]? BodyBytes = null,
    string? ContentType = null);

/// <summary>What a kind adapter reads back off the wire.</summary>
public sealed record ServiceHttpResponse(int Status, string Body, bool Ok)
{
    /// <summary>Exact bytes read when the boundary reports them; Body may be a bounded projection.</summary>
    public long? ByteCount { get; init; }
    /// <summary>
    /// These stay null unless whoever builds the response sets them.
    /// </summary>
    public string? BodySha256 { get; init; }
    public string? ContentType { get; init; }
}
