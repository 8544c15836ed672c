/*
 * Describes a message dispatch that is only simulated, and derives a stable SHA-256 fingerprint
 * for it. A caller builds a SimulationDispatchRequest and passes it to
 * SimulationContentFingerprint.Compute, which validates the identity and recipient fields and then
 * hashes a canonical JSON form of the request. The resulting hex string fits the ContentHash of a
 * SimulationDispatchReceipt, whose Disposition is fixed.
 */
namespace SydeTor.Abstractions.Simulation;

using System.Security.Cryptography;
using System.Text.Json;

public sealed record SimulationDispatchRequest(
    string ScopeId,
    string OperationId,
    string Channel,
    string From,
    IReadOnlyList<string> To,
    string Subject,
    string TextBody,
    string HtmlBody,
    IReadOnlyList<string> SourceReferences,
    IReadOnlyList<SimulationAttachment> Attachments)
{
    /// <summary>
    /// Cc and Bcc default to empty arrays so that Compute can call ToArray on them when an
    /// initializer sets neither.
    /// </summary>
    public IReadOnlyList<string> Cc { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Bcc { get; init; } = Array.Empty<string>();
    /// <summary>
    /// These optional thread and author fields are also hashed, so two requests that differ only in
    /// reply target or author get different fingerprints.
    /// </summary>
    public string? InReplyToNativeId { get; init; }
    public string? ConversationSourceId { get; init; }
    public string? AuthorId { get; init; }
}

public sealed record SimulationAttachment(
    string FileName,
    string ContentType,
    byte[] Content);

public sealed record SimulationDispatchReceipt(
    string OperationId,
    string ScopeId,
    string NativeId,
    string ContentHash,
    DateTimeOffset RecordedAtUtc)
{
    /// <summary>
    /// Constant for every receipt.
    /// </summary>
    public string Disposition => "simulated";
}

public static class SimulationContentFingerprint
{
    /// <summary>
    /// Returns 64 lowercase hex characters, the SHA-256 of the serialized canonical object.
    /// </summary>
    public static string Compute(SimulationDispatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Require(request.ScopeId, nameof(request.ScopeId));
        Require(request.OperationId, nameof(request.OperationId));
        Require(request.Channel, nameof(request.Channel));
        ArgumentNullException.ThrowIfNull(request.To);
        ArgumentNullException.ThrowIfNull(request.SourceReferences);
        ArgumentNullException.ThrowIfNull(request.Attachments);
        // The list must be non-empty, and no entry may be blank: ["a@x", " "] throws here.
        if (request.To.Count == 0 || request.To.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Simulation requires explicit recipients.", nameof(request));
        // The anonymous type's property order fixes the JSON field order. Reordering or adding
        // properties therefore changes every fingerprint, and the same recipients listed in a
        // different order also hash differently.
        var recipientAndThreadCanonical = new
        {
            request.ScopeId,
            request.OperationId,
            request.Channel,
            request.From,
            To = request.To.ToArray(),
            request.Subject,
            request.TextBody,
            request.HtmlBody,
            Cc = request.Cc.ToArray(),
            Bcc = request.Bcc.ToArray(),
            request.InReplyToNativeId,
            request.ConversationSourceId,
            request.AuthorId,
            SourceReferences = request.SourceReferences.ToArray(),
            Attachments = request.Attachments
                .Select(a => new { a.FileName, a.ContentType, Sha256 = Convert.ToHexString(SHA256.HashData(a.Content)).ToLowerInvariant() })
                .ToArray()
        };
        // Each attachment contributes only its name, content type and content digest, so the outer
        // hash covers the bytes without embedding them in the JSON.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(recipientAndThreadCanonical))).ToLowerInvariant();
    }

    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Simulation identity cannot be empty.", name);
    }
}
