/*
 * Defines workspace database records for table schema, rows and mutation receipts, each carrying a
 * version, plus one exception hierarchy that callers can catch as a whole or by kind.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceTableInfo(
    string TableSlug,
    IReadOnlyList<AgentWorkspaceFieldDefinition> Fields,
    long Version);

public sealed record AgentWorkspaceRow(
    string RowId,
    long Version,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement> Fields,
    DateTimeOffset UpdatedAtUtc);

public sealed record AgentWorkspaceMutationReceipt(string OperationId, long Version, bool Replayed);

/// <summary>
/// Derives from InvalidOperationException, so a handler for that type also catches the four derived
/// exceptions below.
/// </summary>
public class AgentWorkspaceDatabaseException(string message) : InvalidOperationException(message);

public sealed class AgentWorkspaceDatabaseValidationException(string message)
    : AgentWorkspaceDatabaseException(message);

public sealed class AgentWorkspaceDatabaseAccessException(string message)
    : AgentWorkspaceDatabaseException(message);

public sealed class AgentWorkspaceDatabaseConflictException(string message)
    : AgentWorkspaceDatabaseException(message);

/// <summary>
/// The message is fixed; only the Guid varies, and it is kept so a caller can look up that
/// operation before retrying.
/// </summary>
public sealed class AgentWorkspaceDatabaseOutcomeUnknownException(Guid operationId)
    : AgentWorkspaceDatabaseException("Workspace operation outcome unknown after commit; reconcile the operation identity before retrying.")
{
    public Guid OperationId { get; } = operationId;
}
