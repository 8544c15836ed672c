/*
 * Lists the ways a business public link check can fail, and a contract that supplies a tenant's
 * signing key and finds verification keys by key id.
 */
namespace SydeTor.Agent.Business;

public enum BusinessPublicLinkFailure
{
    None,
    Malformed,
    UnknownKey,
    BadSignature,
    Expired
}

public interface IBusinessPublicLinkKeyProvider
{
    bool TryGetSigningKey(string tenantId, out string keyId, out byte[] key);
    byte[] GetVerificationKey(string keyId);
}
