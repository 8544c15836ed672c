/*
 * Derives de-duplication keys for website orders and carries the receipt for a website support
 * ticket. Build normalises the source through NormalizeSource, then hashes that source together
 * with the trimmed order id using SHA-256. It returns the source plus a fixed-length hex slice of
 * the hash, so any caller recomputes the same key.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Abstractions.Crm;

public sealed record WebsiteSupportTicketReceipt
{
    public bool Ok { get; init; }
    public string TicketNumber { get; init; }
    public string StatusUrl { get; init; }
    public long? InquiryId { get; init; }
}

public static class WebsiteOrderIntakeKey
{
    public const int MaxLength = 50;

    /// <summary>
    /// Stable per-order key for the CRM de-dup ledger. Format: "web:{source}:{shortHash}".
    /// source is normalised to lower-kebab, so the same logical order re-delivered
    /// recomputes the same key from ANY edge (one shared ledger). 'web' is the
    /// ledger prefix the CRM expects for website intakes.
    /// </summary>
    public static string Build(string? externalSource, string externalOrderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(externalOrderId);
        var src = NormalizeSource(externalSource);
        var raw = externalOrderId.Trim();
        // Hashing the source together with the id keeps equal order ids from different sources
        // apart.
        var full = src + ":" + raw;
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full))); // 64 hex
        // The 28-character slice keeps the key at most 4 + 12 + 1 + 28 = 45 characters, within
        // MaxLength.
        var shortHash = hash[..28]; // keep full 28-hex entropy space
        return $"web:{src}:{shortHash}";
    }

    public static string NormalizeSource(string? externalSource)
    {
        if (string.IsNullOrWhiteSpace(externalSource)) return "web";
        var b = new StringBuilder(12);
        foreach (var ch in externalSource.Trim().ToLowerInvariant())
        {
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch == '-') b.Append(ch);
            else if (ch is '_' or '.' or ' ' && b.Length > 0 && b[^1] != '-') b.Append('-');
            if (b.Length == 12) break;
        }
        var n = b.ToString().Trim('-');
        return string.IsNullOrEmpty(n) ? "web" : n;
    }
}
