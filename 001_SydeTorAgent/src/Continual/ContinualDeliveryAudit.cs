/*
 * ContinualDeliveryAudit holds an audit's verdict and the receipt references it cites.
 * ContinualDeliveryAuditEvidence turns receipts into a JSON array of whole serialized receipts
 * under a character limit. Both public entry points go through the generic TryFormat, passing
 * selectors for the input and result fields. The outcome is all-or-nothing: any receipt that is
 * already truncated or too large, or any entry that would pass the limit, yields an empty string
 * and false. UnavailableReason is the text describing that outcome.
 */
namespace SydeTor.Agent.Continual;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SydeTor.Abstractions.Llm;

public sealed class ContinualDeliveryAudit
{
    public required string Verdict { get; set; }
    public string? Reason { get; set; }
    public string? HostDisposition { get; set; }
    /// <summary>
    /// Reference lists default to empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> RequiredCapabilityReferences { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> EvidenceReferences { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ObservedReceiptReferences { get; set; } = Array.Empty<string>();
}

/// <summary>Bounded complete evidence sent with one continual delivery audit.</summary>
public static class ContinualDeliveryAuditEvidence
{
    public const int MaximumCharacters = 256_000;
    public const string UnavailableReason = "The complete saved tool evidence cannot fit in one delivery audit, or an older receipt was truncated. The saved result remains unverified; preserve completed actions and verify their evidence without repeating them.";
    private static readonly JsonSerializerOptions PromptJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Uses the default 256,000-character limit.
    /// </summary>
    public static bool TryFormat(IEnumerable<DeliveryAuditEvidenceReceipt> receipts, out string evidence) =>
        TryFormat(receipts, r => r.Input, r => r.Result, out evidence);

    public static bool TryFormatWorkerObservations(IEnumerable<WorkerToolObservation> observations, out string evidence) =>
        TryFormatWorkerObservations(observations, MaximumCharacters, out evidence);

    public static bool TryFormatWorkerObservations(
        IEnumerable<WorkerToolObservation> observations,
        int maximumCharacters,
        out string evidence) =>
        TryFormat<WorkerToolObservation>(observations, r => r.InputJson, r => r.Result, out evidence, maximumCharacters);

    private static bool TryFormat<T>(
        IEnumerable<T> receipts,
        Func<T, string?> input,
        Func<T, string?> result,
        out string evidence,
        int maximumCharacters = MaximumCharacters)
    {
        // A limit outside 4096 to 1,048,576 inclusive throws instead of returning false.
        if (maximumCharacters is < 4096 or > 1_048_576) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        var builder = new StringBuilder("[");
        foreach (var receipt in receipts)
        {
            // Rejects early when one receipt's input and result together exceed the whole limit,
            // or when either already ends with the truncation marker.
            if ((input(receipt)?.Length ?? 0) + (result(receipt)?.Length ?? 0) > maximumCharacters ||
                input(receipt)?.EndsWith(" …[truncated]", StringComparison.Ordinal) == true ||
                result(receipt)?.EndsWith(" …[truncated]", StringComparison.Ordinal) == true)
            {
                evidence = string.Empty;
                return false;
            }

            string entry = JsonSerializer.Serialize(receipt, PromptJson);

            // Keep complete JSON receipts within the limit;
            // never truncate them into invalid JSON.
            if (builder.Length + entry.Length + 2 > maximumCharacters)
            {
                evidence = string.Empty;
                return false;
            }

            // The builder starts as "[" with length 1, so a comma goes only before the second and
            // later entries.
            if (builder.Length > 1) builder.Append(',');
            builder.Append(entry);
        }

        // With no receipts, the result is "[]" and true.
        evidence = builder.Append(']').ToString();
        return true;
    }
}
