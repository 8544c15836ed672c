using System.Text.Json;

namespace SydeTor.Agent.WorkspaceData;

/// <summary>
/// File-backed native proof data and database store. Implementations serialize
/// process mutation and durably replace the complete document before returning,
/// and use no relational-database or third-party embedded database technology.
/// A missing operation result means an unknown outcome, not failure, and repeats
/// return the accepted operation's original durable result.
/// </summary>
public interface IAgentWorkspaceDatabaseStore
{
    /// <summary>
    /// operationId identifies the operation, so repeating a call with the same id returns the
    /// original result.
    /// </summary>
    Task<AgentWorkspaceDatabaseInfo> CreateDatabaseAsync(
        string databaseSlug, AgentWorkspaceDatabaseVisibility visibility,
        Guid operationId, CancellationToken cancellationToken = default);

    Task<AgentWorkspaceTableInfo> CreateTableAsync(
        AgentWorkspaceDatabaseHandle database,
        AgentWorkspaceTableSchema schema, Guid operationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit defaults to 50 rows. A null filter applies no filtering.
    /// </summary>
    Task<IReadOnlyList<AgentWorkspaceRow>> ReadRowsAsync(
        AgentWorkspaceDatabaseHandle database, string tableSlug,
        AgentWorkspaceRowFilter? filter = null, int limit = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The write applies only when expectedVersion matches the row's current version. operationId
    /// makes a repeated call return the first receipt.
    /// </summary>
    Task<AgentWorkspaceMutationReceipt> UpsertRowAsync(
        AgentWorkspaceDatabaseHandle database, string tableSlug,
        string rowId,
        IReadOnlyDictionary<string, JsonElement> fields,
        long expectedVersion, Guid operationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletion uses the same version check and the same operationId rule as upsert.
    /// </summary>
    Task<AgentWorkspaceMutationReceipt> DeleteRowAsync(
        AgentWorkspaceDatabaseHandle database, string tableSlug,
        string rowId, long expectedVersion, Guid operationId,
        CancellationToken cancellationToken = default);
}

/// <summary>Internal handle for the caller's own private database.</summary>
public interface IAgentWorkspaceDatabaseContextAccessor
{
    /// <summary>
    /// This returns the context of the caller who is currently authenticated.
    /// </summary>
    ValueTask<AgentWorkspaceDatabaseAccessContext> GetCurrentAsync(
        CancellationToken cancellationToken = default);
}
