/*
 * Immutable result of a service HTTP call: status code, body text and success flag.
 */
namespace SydeTor.Services.Abstractions;

public sealed record ServiceHttpResponse(int Status, string Body, bool Ok);
