/*
 * Builds five catalog tool descriptors that let agents create databases, create tables, read rows,
 * upsert rows and delete rows through an IAgentWorkspaceDatabaseStore. Each handler lambda
 * captures the host service provider. On every call it opens a fresh DI scope, resolves the store
 * from that scope and forwards the input record's fields to one store method. Register pushes the
 * descriptors into a catalog, while GetTools yields them lazily so they can be used without a
 * catalog. Mutating handlers turn the caller's OperationId string into a non-empty Guid before the
 * store method runs, and table and row handlers pack owner id and database slug into a handle.
 */
using System.ComponentModel;
using System.Text.Json;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.Agent.WorkspaceData;

/// <summary>Runtime-owned tools for typed, versioned agent workspace data.</summary>
public static class AgentWorkspaceDatabaseToolProvider
{
    /// <summary>Registered capability owner.</summary>
    public const string OwnerId = "agent.workspace-database";

    /// <summary>Registers every tool exposed by this SDK feature.</summary>
    public static void Register(ICapabilityCatalog catalog, IServiceProvider hostServices)
    {
        // These checks run before enumeration starts. GetTools is an iterator, so none of its body
        // executes until the foreach pulls the first descriptor.
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(hostServices);
        // Descriptors are registered in yield order: create, create_table, read_rows, upsert_row,
        // delete_row.
        foreach (var tool in GetTools(hostServices)) catalog.Register(tool);
    }

    /// <summary>Gets descriptors without owning or composing a host catalog.</summary>
    public static IEnumerable<ToolDescriptor> GetTools(IServiceProvider hostServices)
    {
        // No handle is built here, because the create input carries no owner id. Slug and
        // visibility go to the store unchanged, and any membership rule for shared databases is
        // left to the store.
        yield return ToolDescriptor.Create(
            "workspace_db.create", OwnerId,
            "Create a private agent workspace database by lower-case name slug. Shared creation succeeds only when the host has supplied an exact membership grant; this tool cannot add members. No paths or SQL are accepted.",
            ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            Task<AgentWorkspaceDatabaseInfo> (CreateDatabaseInput input, CancellationToken ct) => WithEnvironmentAsync(hostServices,
                same => same.Store.CreateDatabaseAsync(input.DatabaseSlug, input.Visibility, ParseOperationId(input.OperationId), ct)),
            keywords: ["workspace", "database", "create", "private", "shared"], dataAccess: ToolDataAccessClass.VerifiedNonCommunicationExternal);

        // The schema record is assembled from TableSlug and the caller's Fields list. Slug and
        // type checks are not done in this handler.
        yield return ToolDescriptor.Create(
            "workspace_db.create_table", OwnerId,
            "Create a typed table inside a database you can write. Field names and table names are lower-case slugs. Supported field types are text, integer, decimal, boolean, and datetime.",
            ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            Task<AgentWorkspaceTableInfo> (CreateTableInput input, CancellationToken ct) => WithEnvironmentAsync(hostServices,
                same => same.Store.CreateTableAsync(Handle(input.OwnerAgentId, input.DatabaseSlug), new AgentWorkspaceTableSchema(input.TableSlug, input.Fields), ParseOperationId(input.OperationId), ct)),
            keywords: ["workspace", "database", "table", "schema"], dataAccess: ToolDataAccessClass.VerifiedNonCommunicationExternal);

        // Read is the only tool without an OperationId and the only one tagged ReadOnly. Limit
        // defaults to 50 and is passed through unclamped, so enforcing the 1 to 100 range falls to
        // the store.
        yield return ToolDescriptor.Create(
            "workspace_db.read_rows", OwnerId,
            "Read rows from a typed workspace table, optionally applying one typed equality or text-contains filter. Results are deterministic and limited to at most 100 rows.",
            ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            Task<IReadOnlyList<AgentWorkspaceRow>> (ReadRowsInput input, CancellationToken ct) => WithEnvironmentAsync(hostServices,
                same => same.Store.ReadRowsAsync(Handle(input.OwnerAgentId, input.DatabaseSlug), input.TableSlug, input.Filter, input.Limit, ct)),
            keywords: ["workspace", "database", "read", "filter", "rows"], dataAccess: ToolDataAccessClass.VerifiedNonCommunicationExternal);

        // ExpectedVersion is forwarded as given. For example, a row last read at version 3 is
        // updated by passing 3, and a brand-new id uses 0.
        yield return ToolDescriptor.Create(
            "workspace_db.upsert_row", OwnerId,
            "Create or update one typed row using optimistic concurrency. Use expectedVersion 0 only for a new id; otherwise provide the latest row version. Deleted ids remain tombstoned and cannot be recreated.",
            ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            Task<AgentWorkspaceMutationReceipt> (UpsertRowInput input, CancellationToken ct) => WithEnvironmentAsync(hostServices,
                same => same.Store.UpsertRowAsync(Handle(input.OwnerAgentId, input.DatabaseSlug), input.TableSlug, input.RowId, input.Fields, input.ExpectedVersion, ParseOperationId(input.OperationId), ct)),
            keywords: ["workspace", "database", "upsert", "row", "version"], dataAccess: ToolDataAccessClass.VerifiedNonCommunicationExternal);

        // Delete takes the same version token as upsert. A caller holding version 3 passes 3 so
        // that the store can compare it against the current row.
        yield return ToolDescriptor.Create(
            "workspace_db.delete_row", OwnerId,
            "Tombstone one row only when its current version matches expectedVersion. This is a local data mutation; the tombstone blocks stale saves from resurrecting the row.",
            ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            Task<AgentWorkspaceMutationReceipt> (DeleteRowInput input, CancellationToken ct) => WithEnvironmentAsync(hostServices,
                same => same.Store.DeleteRowAsync(Handle(input.OwnerAgentId, input.DatabaseSlug), input.TableSlug, input.RowId, input.ExpectedVersion, ParseOperationId(input.OperationId), ct)),
            keywords: ["workspace", "database", "delete", "tombstone", "version"], dataAccess: ToolDataAccessClass.VerifiedNonCommunicationExternal);
    }

    /// <summary>
    /// The handle only wraps its two values and does no validation. A null owner id, which the
    /// input records describe as addressing a shared database, passes through as null.
    /// </summary>
    private static AgentWorkspaceDatabaseHandle Handle(string ownerAgentId, string databaseSlug) => new(ownerAgentId, databaseSlug);
    /// <summary>
    /// Accepts only strings that parse as a GUID and differ from Guid.Empty. "abc" fails to parse
    /// and an all-zero GUID is rejected, and both throw the validation exception. Because this runs
    /// inside the invoke lambda, the error surfaces after the scope has been opened and is then
    /// disposed by the using.
    /// </summary>
    private static Guid ParseOperationId(string operationId) => Guid.TryParse(operationId, out var id) && id != Guid.Empty
        ? id : throw new AgentWorkspaceDatabaseValidationException("OperationId must be a stable, non-empty GUID.");

    /// <summary>
    /// Bundles the services a handler needs, which is currently just the store resolved from the
    /// per-call scope.
    /// </summary>
    private sealed record ToolEnvironment(IAgentWorkspaceDatabaseStore Store);
    /// <summary>
    /// GetRequiredService throws when no store is registered, so a missing registration fails on
    /// the first tool call rather than at Register time.
    /// </summary>
    private static ToolEnvironment CreateEnvironment(IServiceProvider provider) =>
        new(provider.GetRequiredService<IAgentWorkspaceDatabaseStore>());
    private static async Task<T> WithEnvironmentAsync<T>(IServiceProvider provider, Func<ToolEnvironment, Task<T>> invoke)
    {
        // A new scope per tool call gives scoped store dependencies a lifetime of exactly one
        // invocation. The using disposes them when the method finishes, including when it throws.
        using var scope = provider.GetRequiredService<IServiceScopeFactory>().CreateScope();
        var environment = CreateEnvironment(scope.ServiceProvider);
        // Awaiting here, instead of returning the task, keeps the scope alive until the store
        // operation completes. Without it, the scope would be disposed while the store was still
        // in use.
        return await invoke(environment);
    }

    /// <summary>Input for database creation. Visibility is caller-declared but trusted only if host-bound policy grants the caller.</summary>
    public sealed record CreateDatabaseInput(
        [Description("Lower-case database slug, for example material-notes.")] string DatabaseSlug,
        [Description("private or shared; shared still requires exact host membership policy.")] AgentWorkspaceDatabaseVisibility Visibility,
        [Description("Stable caller operation id.")] string OperationId);

    /// <summary>Addresses the caller's private database or a shared one.</summary>
    public sealed record CreateTableInput(
        [Description("Private database owner; omit for a shared database.")] string? OwnerAgentId, string DatabaseSlug,
        [Description("Lower-case table slug.")] string TableSlug,
        [Description("Supported field slug to type mappings.")] IReadOnlyList<AgentWorkspaceFieldDefinition> Fields,
        [Description("Stable caller operation id.")] string OperationId);

    /// <summary>Typed equality or text-contains filter.</summary>
    public sealed record ReadRowsInput(string? OwnerAgentId, string DatabaseSlug, string TableSlug,
        AgentWorkspaceRowFilter? Filter = null, [Description("Maximum rows; default 50, valid range 1 to 100.")] int Limit = 50);

    /// <summary>Optimistic replacement/create input. Existing ids require their current version; deleted ids are tombstoned.</summary>
    public sealed record UpsertRowInput(string? OwnerAgentId, string DatabaseSlug, string TableSlug,
        [Description("Stable row id.")] string RowId,
        [Description("Fields as JSON strings, numbers, booleans, and null. Strings without an explicit datetime schema are not inferred as datetimes.")] IReadOnlyDictionary<string, JsonElement> Fields,
        [Description("Current row version; use 0 only for a new row.")] long ExpectedVersion,
        [Description("Stable caller operation id.")] string OperationId);

    /// <summary>Optimistic tombstone delete input.</summary>
    public sealed record DeleteRowInput(string? OwnerAgentId, string DatabaseSlug, string TableSlug, [Description("Stable row id.")] string RowId,
        [Description("Current row version from a prior read or upsert.")] long ExpectedVersion,
        [Description("Stable caller operation id.")] string OperationId);
}
