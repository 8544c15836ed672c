namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// The outcome of a guarded outbound request to one app-approved public web host.
/// A non-2xx <see cref="StatusCode"/> is still returned as a normal result.
/// </summary>
public sealed record VibeWebResponse(int StatusCode, string Body, bool Ok);
