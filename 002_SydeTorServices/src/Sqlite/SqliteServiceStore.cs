/*
 * Persists service definitions as camel-case JSON rows in a SQLite table, with name, kind and
 * timestamp copied into columns, over one lazily opened connection. A single-slot semaphore
 * serializes every database operation, and each public method first makes sure the table exists.
 * With RequireReadBaseline set, saves are optimistic: the JSON last read or written for each
 * object instance is remembered, an update succeeds only if the row still holds exactly that JSON,
 * and an instance without one is inserted. Without it, saves upsert by id.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Sqlite;

public sealed class SqliteServiceStore : IServiceStore, IAsyncDisposable, IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly SqliteServiceStoreOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by object reference, not by id, so only instances this store read or saved have a
    /// baseline, and entries disappear when the instance is collected.
    /// </summary>
    private readonly ConditionalWeakTable<ServiceDefinition, Baseline> _baselines = [];

    private SqliteConnection? _conn;
    private bool _init;

    public SqliteServiceStore(SqliteServiceStoreOptions options) => _options = options;

    private async Task<SqliteConnection> ConnAsync(CancellationToken ct)
    {
        // Reuses the connection while it is open; otherwise a new one is created from the options
        // and opened.
        if (_conn is { State: System.Data.ConnectionState.Open }) return _conn;
        _conn = new SqliteConnection(_options.Resolve());
        await _conn.OpenAsync(ct).ConfigureAwait(false);
        return _conn;
    }

    /// <summary>
    /// The table name comes from the options and is quoted as an identifier, since identifiers
    /// can't be bound as parameters.
    /// </summary>
    private string Table => $"\"{_options.Table}\"";

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate, so concurrent first callers create the table only once.
            if (_init) return;
            var conn = await ConnAsync(ct).ConfigureAwait(false);
            await Exec(conn, $"""
                CREATE TABLE IF NOT EXISTS {Table} (
                id TEXT PRIMARY KEY, name TEXT NOT NULL, kind INTEGER NOT NULL,
                json TEXT NOT NULL, updated_utc TEXT NOT NULL);
                """, ct).ConfigureAwait(false);
            // The case-insensitive unique name index exists only in baseline mode.
            if (_options.RequireReadBaseline)
                await Exec(conn, $"CREATE UNIQUE INDEX IF NOT EXISTS \"{_options.Table}_unique_name\" ON {Table}(name COLLATE NOCASE);", ct).ConfigureAwait(false);
            _init = true;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(ServiceDefinition service, CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        // Set before serializing, so the stored JSON carries the new time; the caller's object
        // keeps it even if the save then fails.
        service.UpdatedUtc = DateTime.UtcNow;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            _baselines.TryGetValue(service, out var baseline);
            // Changing Id on a loaded instance is rejected, because the UPDATE matches by id.
            if (_options.RequireReadBaseline && baseline is not null && baseline.Id != service.Id)
                throw new InvalidOperationException("A service's identity cannot change after loading.");
            var json = JsonSerializer.Serialize(service, Json);
            // In baseline mode, an instance without a baseline is a plain INSERT that fails on an
            // existing id or a name differing only in case; with a baseline, the UPDATE must match
            // the exact JSON last seen.
            cmd.CommandText = _options.RequireReadBaseline
                ? baseline is null
                    ? $"INSERT INTO {Table} (id,name,kind,json,updated_utc) VALUES ($id,$name,$kind,$json,$u);"
                    : $"UPDATE {Table} SET name=$name,kind=$kind,json=$json,updated_utc=$u WHERE id=$id AND json=$baseline;"
                : $"""
                INSERT INTO {Table} (id,name,kind,json,updated_utc)
                VALUES ($id,$name,$kind,$json,$u)
                ON CONFLICT(id) DO UPDATE SET name=excluded.name, kind=excluded.kind, json=excluded.json, updated_utc=excluded.updated_utc;
                """;
            cmd.Parameters.AddWithValue("$id", service.Id);
            cmd.Parameters.AddWithValue("$name", service.Name);
            cmd.Parameters.AddWithValue("$kind", (int)service.Kind);
            cmd.Parameters.AddWithValue("$json", json);
            cmd.Parameters.AddWithValue("$u", service.UpdatedUtc.ToString("o"));
            if (_options.RequireReadBaseline && baseline is not null)
                cmd.Parameters.AddWithValue("$baseline", baseline.Json);
            // Exactly one affected row is required, so an UPDATE that finds the row changed or
            // deleted throws instead of silently doing nothing.
            if (await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The service changed or was deleted. Reload it before saving.");
            // The JSON just written becomes the new baseline, so another save from the same
            // instance matches.
            _baselines.AddOrUpdate(service, new(service.Id, json));
        }
        finally { _gate.Release(); }
    }

    public Task<ServiceDefinition?> GetAsync(string id, CancellationToken ct = default) =>
        QueryOne("id", id, ct);

    public Task<ServiceDefinition?> GetByNameAsync(string name, CancellationToken ct = default) =>
        QueryOne("name", name, ct);

    private async Task<ServiceDefinition?> QueryOne(string col, string value, CancellationToken ct)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Matching ignores case, and ORDER BY col = $v DESC puts an exact-case match first, so
            // for rows "Foo" and "foo" a query for "foo" returns "foo"; ids are matched this way
            // too.
            cmd.CommandText = $"SELECT json FROM {Table} WHERE {col} = $v COLLATE NOCASE ORDER BY {col} = $v DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$v", value);
            var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
            return raw is null ? null : Read(raw);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Sorted by name with SQLite's default binary collation, so upper case sorts before
            // lower case.
            cmd.CommandText = $"SELECT json FROM {Table} ORDER BY name";
            var list = new List<ServiceDefinition>();
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var s = Read(reader.GetString(0));
                if (s is not null) list.Add(s);
            }
            return list;
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {Table} WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            // Deleting an id that doesn't exist affects no rows and raises nothing.
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task EnsureInit(CancellationToken ct)
    {
        // Read without the gate as a fast path; InitializeAsync checks again under the gate.
        if (!_init) await InitializeAsync(ct).ConfigureAwait(false);
    }

    private ServiceDefinition? Read(string json)
    {
        // Each instance handed out gets a baseline of its exact stored JSON; a row holding JSON
        // null gives null, which ListAsync skips.
        var definition = JsonSerializer.Deserialize<ServiceDefinition>(json, Json);
        if (definition is not null) _baselines.AddOrUpdate(definition, new(definition.Id, json));
        return definition;
    }

    private sealed record Baseline(string Id, string Json);

    private static async Task Exec(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the connection, if one was opened, and the semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_conn is not null) await _conn.DisposeAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    public void Dispose()
    {
        _conn?.Dispose();
        _gate.Dispose();
    }
}
