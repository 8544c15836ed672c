/*
 * Declares whether an agent send is a draft or a real send, and two contracts. A scope store
 * lists, saves and revokes send scopes, and counts, records and traces their uses per operation. A
 * standing authorizer decides on a tool call and its JSON input under a grant, records that
 * decision's use against an operation, and later finds the decision applied to that operation id.
 */
using SydeTor.Agent.Catalog;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

public enum ConnectedAgentSendMode { Draft, Send }

public interface IConnectedAgentSendScopeStore
{
    /// <summary>
    /// A null grantId lists scopes across every grant.
    /// </summary>
    Task<IReadOnlyList<ConnectedAgentSendScope>> ListAsync(Guid? grantId, CancellationToken ct = default);
    Task<ConnectedAgentSendScope> SaveAsync(ConnectedAgentSendScope scope, CancellationToken ct = default);
    Task<bool> RevokeAsync(Guid scopeId, DateTimeOffset revokedUtc, CancellationToken ct = default);
    Task<int> CountUsesAsync(Guid scopeId, DateTimeOffset sinceUtc, CancellationToken ct = default);
    Task RecordUseAsync(Guid scopeId, Guid operationId, DateTimeOffset usedUtc, CancellationToken ct = default);
    Task<Guid?> FindUseScopeAsync(Guid operationId, CancellationToken ct = default);
}

public interface IConnectedAgentStandingAuthorizer
{
    Task<ConnectedAgentStandingDecision> AuthorizeAsync(ToolDescriptor tool, JsonObject input, Guid grantId, CancellationToken ct = default);
    Task RecordUseAsync(ConnectedAgentStandingDecision decision, Guid operationId, CancellationToken ct = default);
    Task<ConnectedAgentStandingDecision> FindAppliedAsync(Guid operationId, CancellationToken ct = default);
}
