namespace SydeTor.Services.Abstractions;

/// <summary>
/// An HTTP request a service adapter hands to the host for sending.
/// </summary>
public sealed record ServiceHttpRequest(
    string Method,
    string Url,
    IReadOnlyDictionary<string, string>? Headers = null,
    string? Body = null,
    bool AllowRedirects = true);
