/*
 * Builds deterministic SHA-256 fingerprints for an accepted service offer and for its internal
 * invoice draft snapshot, plus a fixed reason text. Both hashes go through one private helper, so
 * any change to a record's property names, order or value formatting changes every stored hash.
 * SnapshotHash validates bounds before hashing, so an invalid snapshot throws instead of producing
 * a hash.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Business;

public sealed record BusinessServiceInvoiceSnapshot(
    Guid CaseId, long ContactId, Guid ProposalId, int ProposalVersion, string ProposalPayloadHash,
    Guid AcceptanceEvidenceId, Guid DeliveryPlanId, Guid FirstValueEvidenceId, int BriefRevision, string SellerName,
    string ServiceDescription, decimal Amount, string Currency, string[] Terms, string[] Claims);

/// <summary>Static-only financial draft policy. It never produces invoices, payments, legal vouchers, or tax records.</summary>
public static class BusinessServiceInvoicePolicy
{
    public static string WitnessReason(Guid proposalId)
        => $"Internal invoice draft created for accepted proposal {proposalId:D}; unissued.";

    /// <summary>
    /// Fixed-format invariant text keeps the hash independent of the current culture and, as G29,
    /// drops trailing zeros, so 1500.50m and 1500.5m hash alike; schedule is always null but still
    /// part of the hashed shape.
    /// </summary>
    public static string ProposalHash(Guid caseId, long contactId, int version, int briefRevision,
        decimal value, string currency, string[] terms, string[] claims)
        => Hash(new { caseId, contactId, version, briefRevision,
            value = value.ToString("G29", CultureInfo.InvariantCulture), currency, terms, claims, schedule = (object)null });

    public static string SnapshotHash(BusinessServiceInvoiceSnapshot snapshot)
    {
        // A 64-character payload hash matches the hex length of a SHA-256 digest such as
        // ProposalHash returns; currency must be three ASCII letters.
        if (snapshot.CaseId == Guid.Empty || snapshot.ContactId <= 0 || snapshot.ProposalId == Guid.Empty ||
            snapshot.ProposalVersion <= 0 || snapshot.ProposalPayloadHash is null || snapshot.ProposalPayloadHash.Length != 64 ||
            snapshot.AcceptanceEvidenceId == Guid.Empty || snapshot.DeliveryPlanId == Guid.Empty ||
            snapshot.FirstValueEvidenceId == Guid.Empty ||
            snapshot.BriefRevision <= 0 || string.IsNullOrWhiteSpace(snapshot.SellerName) || snapshot.SellerName.Length > 200 ||
            string.IsNullOrWhiteSpace(snapshot.ServiceDescription) || snapshot.ServiceDescription.Length > 4000 ||
            snapshot.Amount < 0 || snapshot.Currency is null || snapshot.Currency.Length != 3 ||
            !snapshot.Currency.All(char.IsAsciiLetter) || snapshot.Terms is null || snapshot.Terms.Length > 50 ||
            snapshot.Claims is null || snapshot.Claims.Length > 50 ||
            snapshot.Terms.Concat(snapshot.Claims).Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1000))
            throw new ArgumentException("Service invoice draft requires a bounded accepted offer and delivery identity.");
        return Hash(snapshot);
    }
    /// <summary>
    /// Uppercase hex of the digest of the value's UTF-8 JSON.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
}
