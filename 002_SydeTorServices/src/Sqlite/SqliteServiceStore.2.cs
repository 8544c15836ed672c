/*
 * Keeps service definitions in one SQLite table, with each row holding the serialized JSON and a
 * few columns for lookup. Every public operation first makes sure the table exists, then takes a
 * one-slot semaphore before touching the shared connection, so queries run one at a time. The
 * connection is opened lazily and reopened whenever it is not in the open state. Disposal closes
 * the connection and releases the semaphore.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SydeTor.Services.Abstractions;
namespace SydeTor.Services.Sqlite;

/// <summary>
/// Durable, zero-dependency <see cref="IServiceStore"/> backed by SQLite. The definition is stored
/// as a JSON document keyed by id (upsert); all access is serialized through a single connection.
/// Id and name lookups are case-insensitive.
/// </summary>
public sealed class SqliteServiceStore : IServiceStore, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Camel-case names with nulls omitted. Reads and writes must share these options so that
    /// stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly SqliteServiceStoreOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Used only while `_gate` is held. It is null until the first query.
    /// </summary>
    private SqliteConnection? _conn;
    private bool _init;

    public SqliteServiceStore(SqliteServiceStoreOptions options) => _options = options;

    /// <summary>
    /// Callers must already hold `_gate`, because this method swaps the field without locking.
    /// </summary>
    private async Task<SqliteConnection> ConnAsync(CancellationToken ct)
    {
        if (_conn is { State: System.Data.ConnectionState.Open }) return _conn;
        _conn = new SqliteConnection(_options.Resolve());
        await _conn.OpenAsync(ct).ConfigureAwait(false);
        return _conn;
    }

    /// <summary>
    /// Wraps the configured table name in double quotes so it is treated as an identifier.
    /// </summary>
    private string Table => "\"" + _options.Table + "\"";

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checks again under the gate, so concurrent first calls create the table only once.
            if (_init) return;
            await Exec(await ConnAsync(ct).ConfigureAwait(false),
                "CREATE TABLE IF NOT EXISTS " + Table + @" (
                id TEXT PRIMARY KEY, name TEXT NOT NULL, kind INTEGER NOT NULL,
                json TEXT NOT NULL, updated_utc TEXT NOT NULL);", ct).ConfigureAwait(false);
            _init = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ServiceDefinition service, CancellationToken ct = default)
    {
        // Runs before `_gate` is taken, because `InitializeAsync` acquires the same non-reentrant
        // semaphore. Taking it twice in one call would wait forever.
        await EnsureInit(ct).ConfigureAwait(false);
        // Updates the caller's object before serializing it, so the JSON and the `updated_utc`
        // column carry the same time.
        service.UpdatedUtc = DateTime.UtcNow;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var c = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = c.CreateCommand();
            // An existing id has its other columns overwritten rather than causing an error.
            cmd.CommandText = "INSERT INTO " + Table + @" (id,name,kind,json,updated_utc)
                VALUES ($id,$name,$kind,$json,$u)
                ON CONFLICT(id) DO UPDATE SET name=excluded.name, kind=excluded.kind, json=excluded.json, updated_utc=excluded.updated_utc;";
            cmd.Parameters.AddWithValue("$id", service.Id);
            cmd.Parameters.AddWithValue("$name", service.Name);
            cmd.Parameters.AddWithValue("$kind", (int)service.Kind);
            cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(service, Json));
            // The "o" round-trip format stores ISO 8601 text, which keeps the full precision and
            // the UTC kind.
            cmd.Parameters.AddWithValue("$u", service.UpdatedUtc.ToString("o"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<ServiceDefinition?> GetAsync(string id, CancellationToken ct = default)
        => QueryOne("id", id, ct);

    public Task<ServiceDefinition?> GetByNameAsync(string name, CancellationToken ct = default)
        => QueryOne("name", name, ct);

    private async Task<ServiceDefinition?> QueryOne(string col, string value, CancellationToken ct)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var c = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = c.CreateCommand();
            // `col` comes only from the literals "id" and "name". NOCASE makes "Foo" match "foo",
            // and the ORDER BY puts an exact-case row first, so if both "Foo" and "foo" exist, a
            // lookup for "foo" returns "foo".
            cmd.CommandText = $"SELECT json FROM {Table} WHERE {col} = $v COLLATE NOCASE ORDER BY {col} = $v DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$v", value);
            // With no matching row the scalar is null, and the method returns null.
            var json = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
            return json is null ? null : JsonSerializer.Deserialize<ServiceDefinition>(json, Json);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var c = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = c.CreateCommand();
            // Sorts by name with SQLite's default binary collation, which places uppercase letters
            // before lowercase ones.
            cmd.CommandText = "SELECT json FROM " + Table + " ORDER BY name";
            var list = new List<ServiceDefinition>();
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Rows whose JSON deserializes to null are skipped rather than added to the list.
                var v = JsonSerializer.Deserialize<ServiceDefinition>(r.GetString(0), Json);
                if (v is not null) list.Add(v);
            }
            return list;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var c = await ConnAsync(ct).ConfigureAwait(false);
            await using var cmd = c.CreateCommand();
            // Deleting an id that is not present affects no rows and raises no error.
            cmd.CommandText = "DELETE FROM " + Table + " WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureInit(CancellationToken ct)
    {
        // Reads the flag without the gate. A stale false only costs a second check inside
        // `InitializeAsync`.
        if (!_init) await InitializeAsync(ct).ConfigureAwait(false);
    }

    private static async Task Exec(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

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
