/*
 * Public links are described three ways: as a request, as claims that add a key id and issue time
 * and swap the recipient for a digest, and as a verification outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Business;

public sealed record BusinessPublicLinkRequest(
    string TenantId,
    string Purpose,
    string SubjectId,
    string PayloadHash,
    string Recipient,
    DateTimeOffset ExpiresUtc);

public sealed record BusinessPublicLinkClaims(
    string KeyId,
    string TenantId,
    string Purpose,
    string SubjectId,
    string PayloadHash,
    string RecipientDigest,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// The outcome pairs the Ok flag and failure reason with nullable claims.
/// </summary>
public sealed record BusinessPublicLinkVerification(
    bool Ok,
    BusinessPublicLinkFailure Failure,
    BusinessPublicLinkClaims? Claims);
