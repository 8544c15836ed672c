using Microsoft.Data.Sqlite;

namespace SydeTor.Services.Sqlite;

/// <summary>Where <see cref="SqliteServiceStore"/> keeps its services and how it writes them.</summary>
public sealed class SqliteServiceStoreOptions
{
    /// <summary>The database file; created on first use.</summary>
    public string DatabasePath { get; set; } = "services.db";

    /// <summary>The table holding one row per service.</summary>
    public string Table { get; set; } = "services";

    /// <summary>
    /// When set, a save must start from the JSON this store instance last read or wrote for that
    /// service, so a change made elsewhere in between is refused instead of overwritten.
    /// </summary>
    public bool RequireReadBaseline { get; set; }

    /// <summary>The connection string for <see cref="DatabasePath"/>.</summary>
    public string Resolve() => new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString();
}
