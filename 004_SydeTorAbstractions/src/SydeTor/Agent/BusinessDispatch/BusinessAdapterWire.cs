/*
 * Defines the records passed between the dispatcher and business adapters: attachment metadata, an
 * adapter's identity and permission flags, an operation wrapping a provider envelope, and the
 * adapter's receipt. Operations and receipts both carry an operation id and a fingerprint, which
 * is computed from the envelope.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.BusinessDispatch;

public sealed record BusinessMessageMedia(
    string ResourceId, string FileName, string ContentType,
    long ByteCount, string Sha256, string Disposition = "attachment", string? ContentId = null);

/// Dispatcher-owned view of what an authenticated adapter is allowed to execute.
/// The receiver and account identify who may ask; neither expands capabilities.
public sealed record BusinessAdapterIdentity(
    string ReceiverId,
    string AccountId,
    string Sender,
    string Channel,
    bool Authenticated,
    bool CanDispatch);

public sealed record BusinessAdapterOperation(
    string OperationId,
    string Fingerprint,
    BusinessProviderEnvelope Action);

public sealed record BusinessAdapterReceipt(
    string OperationId,
    string Fingerprint,
    string AccountId,
    string ReceiverId,
    bool Accepted,
    bool Confirmed,
    string ReceiptId);

public static class BusinessAdapterWire
{
    /// <summary>
    /// The hash covers the envelope's JSON under default serializer options, so two envelopes share
    /// a fingerprint exactly when they serialize identically; the result is 64 uppercase hex
    /// characters.
    /// </summary>
    public static string Fingerprint(BusinessProviderEnvelope action)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(action))));
}
