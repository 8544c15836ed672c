/*
 * Records describing one evidence receipt and the character limits applied to a worker's delivery
 * audit.
 */
namespace SydeTor.Agent.Continual;

using System.Text.Json;
using System.Text.Encodings.Web;

public sealed record DeliveryAuditEvidenceReceipt(
    string Reference,
    string Tool,
    string Status,
    string SideEffect,
    string? Input,
    string? Result)
{
    /// <summary>
    /// HostResolution is left out of the serialized receipt when null, rather than written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ContinualReceiptResolution? HostResolution { get; init; }
}

public sealed record WorkerDeliveryAuditPolicy(int MaximumEvidenceCharacters = ContinualDeliveryAuditEvidence.MaximumCharacters)
{
    public int MaximumAuthorityCharacters { get; init; } = 64_000;
    public int MaximumOutputCharacters { get; init; } = 32_000;
}
