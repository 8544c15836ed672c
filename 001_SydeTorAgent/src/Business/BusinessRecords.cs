namespace SydeTor.Agent.Business;

public enum BusinessCycleStage
{
    Attract = 1,
    Capture = 2,
    QualifyNurture = 3,
    ProposeClose = 4,
    Onboard = 5,
    Deliver = 6,
    CommunicateSupport = 7,
    InvoiceCollect = 8,
    RetainReviewRefer = 9,
    OperateLearn = 10
}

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
