namespace SydeTor.Agent.Business;

/// <summary>The one canonical spelling a stage-result reference id must have.</summary>
public enum BusinessRecordIdentityFormat
{
    PositiveInt64,
    GuidD,
    Sha256,
    ExactOpaque,
}
