namespace SydeTor.Vibes.Models;

/// <summary>
/// The outcome of <see cref="Abstractions.IVibeService.DeleteRecordAsync"/> — applied cascade/
/// clear-reference policies are counted out, and a blocked impact returns
/// <see cref="Ok"/> false with the original impact preview so the UI can show exactly why.
/// </summary>
public sealed class VibeDeleteResult
{
    public bool Ok { get; init; }

    public VibeDeleteImpact Impact { get; init; } = new();

    public string? Error { get; init; }

    public int DeletedRecords { get; init; }

    public int ClearedReferences { get; init; }

    /// <summary>
    /// Success carries the impact that was applied alongside the counts, so callers can report
    /// both.
    /// </summary>
    public static VibeDeleteResult Success(VibeDeleteImpact impact, int deletedRecords, int clearedReferences) =>
        new()
        {
            Ok = true,
            Impact = impact,
            DeletedRecords = deletedRecords,
            ClearedReferences = clearedReferences,
        };

    /// <summary>
    /// A blocked result leaves DeletedRecords and ClearedReferences at zero. The reasons travel in
    /// Impact.
    /// </summary>
    public static VibeDeleteResult Blocked(VibeDeleteImpact impact, string error) =>
        new()
        {
            Ok = false,
            Impact = impact,
            Error = error,
        };
}
