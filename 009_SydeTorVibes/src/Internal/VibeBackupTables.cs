using System.Text.RegularExpressions;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Pure naming and housekeeping rules for the data layout's data-integrity backup tables (<c>bak_{table}_{stamp}</c>). The
/// provider-specific existing-table queries stay in each store; all stores share these rules.
/// </summary>
internal static class VibeBackupTables
{
    /// <summary>The most generations kept per table — the current one plus one of history. Older ones are reaped as new ones land.</summary>
    public const int KeepPerTable = 2;

    // A UTC timestamp to the second plus four hex characters: lexicographic order is chronological.
    private const string StampPattern = "[0-9]{14}[0-9a-f]{4}";

    /// <summary>A stamp for now, UTC, ordering only within one table's own backups.</summary>
    public static string NewStamp() =>
        DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("n")[..4];

    /// <summary>The backup table's name for <paramref name="stamp"/> — distinct per generation, so nothing is overwritten.</summary>
    public static string NameFor(string tableName, string stamp) => string.Concat("bak_", tableName, "_", stamp);

    /// <summary>
    /// Which backups of <paramref name="tableName"/> are expired, given every table that exists: all but the newest one besides
    /// <paramref name="current"/>, ordered oldest first. Only this table's own pattern counts, and <paramref name="current"/> is never among them.
    /// </summary>
    public static IReadOnlyList<string> ExpiredFor(IEnumerable<string> existingTables, string tableName, string current)
    {
        var pattern = new Regex(string.Concat("^bak_", Regex.Escape(tableName), "_", StampPattern, "$"), RegexOptions.CultureInvariant);
        var matching = existingTables
            .Where(name => pattern.IsMatch(name) && !string.Equals(name, current, StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        return matching.Take(Math.Max(0, matching.Count - 1)).ToList();
    }

    /// <summary>Every backup of <paramref name="primaryTable"/> (any of its sub-tables too) present.</summary>
    public static IReadOnlyList<string> OfApp(IEnumerable<string> existingTables, string primaryTable)
    {
        var pattern = new Regex(string.Concat("^bak_", Regex.Escape(primaryTable), "(_[A-Za-z0-9_]+)?_", StampPattern, "$"), RegexOptions.CultureInvariant);
        return existingTables.Where(name => pattern.IsMatch(name)).ToList();
    }
}
