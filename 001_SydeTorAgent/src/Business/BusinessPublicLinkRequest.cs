namespace SydeTor.Agent.Business;

/// <summary>A request for one public link for a subject, bound to a payload hash.</summary>
public sealed record BusinessPublicLinkRequest(
    string TenantId,
    string Purpose,
    string SubjectId,
    string PayloadHash,
    string Recipient,
    DateTimeOffset ExpiresUtc);
