/*
 * Immutable records holding a turn's attached images as base64 data and files as text content.
 */
namespace SydeTor.Agent.Runtime;

public sealed record TurnImageAttachment(string Base64Data, string MediaType, string? FileName = null);

public sealed record TurnFileAttachment(string FileName, string MediaType, string TextContent);
