/*
 * Checks a delivery report against execution receipts. The reference checks enforce the rules
 * ReferenceRoleInstructions asks the verifier to follow: supporting IDs must each name one
 * successful receipt, observed IDs one completed observation, and the two lists must not overlap.
 * Also offers a regex test for tool-call syntax left in output, verdict normalization and an
 * output digest.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Continual;

public static partial class ContinualDeliveryEvidence
{
    public const string ReferenceRoleInstructions =
        """
        Include "evidenceReferences": exact toolCallId values for successful supporting receipts only. Tool-based
        delivery still requires at least one successful completed support receipt, and every support reference must be successful.
        Include "observedReceiptReferences": exact additional, completed and dispatched tool receipt IDs for returned
        outcomes described in the report, including ERROR outcomes. Keep the two roles disjoint and each ID unique.
        If the only receipt supports the result and there is no separate observed outcome, use [] for observedReceiptReferences;
        never repeat a supporting ID in the observed array.
        A returned error observation is not proof of successful action, not proof that side effects were absent,
        and never permission to replay. Host credential-intake IDs cannot be tool observations. Host
        capability-admission IDs cannot support either action or observation roles. Observations
        cannot replace successful action, activation, live-probe or credential-storage support. Verify the full
        objective and each claim against the cited result; successful discovery plus a failed send does not prove sending.
        """;

    /// <summary>
    /// Matches at the start of the text or after whitespace, case-insensitively, on forms such as
    /// ".name =", "tool_call(", "toolcall: {", input = {"query" and "&lt;tool_use&gt;".
    /// </summary>
    [GeneratedRegex(@"(?:^|\s)(?:\.name\s*=|tool[_ -]?call\s*(?:\(|[:=]\s*[\{\[])|input\s*=\s*\{\s*""query""|<tool_use>)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ToolFragment();

    public static bool ContainsUnexecutedToolFragment(string output)
        => ToolFragment().IsMatch(output);

    public static string? NormalizeVerdict(string? verdict) => verdict?.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns uppercase hex from Convert.ToHexString, whereas ProtocolSha256 is lowercased.
    /// </summary>
    public static string OutputDigest(string output)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(output)));

    /// <summary>
    /// Overload with no observed references.
    /// </summary>
    public static bool HasValidReferences(
        IReadOnlyList<string>? references, IReadOnlyList<DeliveryAuditReceipt> receipts)
        => HasValidReferences(
            references, Array.Empty<string>(), receipts);

    /// <summary>
    /// Null lists count as empty. Fails on a blank ID, an ID starting with "capability-admission:",
    /// or any ID repeated within or across the two lists, e.g. ["a"] and ["a"].
    /// </summary>
    public static bool HasDistinctReferences(
        IReadOnlyList<string>? references, IReadOnlyList<string>? observations)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return (references ?? []).Concat(observations ?? [])
            .All(reference => !string.IsNullOrWhiteSpace(reference)
                && !reference.StartsWith("capability-admission:", StringComparison.Ordinal)
                && seen.Add(reference));
    }

    public static bool HasValidReferences(
        IReadOnlyList<string>? references, IReadOnlyList<string>? observations,
        IReadOnlyList<DeliveryAuditReceipt> receipts)
    {
        if (!HasDistinctReferences(references, observations))
        {
            return false;
        }
        // Both lists must be null or empty here; the observations pattern matches null as well as
        // a zero count.
        if (receipts.Count == 0)
        {
            // A prose-only delivery must omit references.
            return references is null or { Count: 0 }
                && observations is not { Count: not 0 };
        }
        if (references is not { Count: > 0 })
        {
            // A receipt-backed delivery must identify the exact returned proof.
            return false;
        }
        // Each ID must match exactly one receipt, so duplicated receipt references reject it. With
        // receipts A (successful) and B (observation only), references [A] and observations [B]
        // pass; references [B] fails, and a "credential-intake:" ID can never be an observation.
        return references.All(reference =>
                   receipts.Count(receipt => receipt.Reference == reference) == 1
                   && receipts.Any(receipt => receipt.Reference == reference
                                              && receipt.CompletedSuccessfully))
               && (observations ?? []).All(reference => !reference.StartsWith(
                   "credential-intake:", StringComparison.Ordinal)
                   && receipts.Count(receipt => receipt.Reference == reference) == 1
                   && receipts.Any(receipt => receipt.Reference == reference
                                              && receipt.CompletedObservation));
    }
}
