using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// One tool invocation requested through a connected profile or local app control, with the
/// authority it runs under.
/// </summary>
public sealed record RemoteProfileInvocation
{
    /// <param name="autoApproved">
    /// True when the call runs without the person's approval; such a call may not change data.
    /// </param>
    public RemoteProfileInvocation(Guid profileId, Guid grantId, Guid operationId, string userRequest, bool autoApproved)
    {
        ProfileId = profileId;
        GrantId = grantId;
        OperationId = operationId;
        UserRequest = userRequest;
        ReadOnly = autoApproved;
    }

    public Guid ProfileId { get; }

    public Guid GrantId { get; }

    public Guid OperationId { get; }

    public string UserRequest { get; }

    /// <summary>True when the invocation may only run an effect-free call.</summary>
    public bool ReadOnly { get; }

    public RemoteToolReach Reach { get; init; }

    public required string Authority { get; init; }

    /// <summary>True when the owner approved exactly this invocation.</summary>
    public bool OwnerApproved { get; init; }

    /// <summary>Accounts the call may reach; null leaves the profile-wide scope.</summary>
    public HashSet<Guid>? AllowedSourceAccountIds { get; init; }
}
