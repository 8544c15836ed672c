namespace SydeTor.Vibes.Models;

/// <summary>
/// Structured per-row failure for an import — the actual validation/type error the
/// store returned, not just a count. <see cref="Row"/> is 1-based.
/// </summary>
public sealed record VibeCsvRowError(int Row, string Message);

public sealed class VibeCsvImportResult
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public int TotalRows { get; set; }

    public int Imported { get; set; }

    public int Failed { get; set; }

    public int SkippedBlank { get; set; }

    public bool Truncated { get; set; }

    /// <summary>
    /// The rows that failed, each with the real error from the store. Empty when
    /// <see cref="Failed"/> is zero.
    /// </summary>
    public List<VibeCsvRowError> RowErrors { get; set; } = [];

    /// <summary>
    /// True when more rows failed than <see cref="RowErrors"/> retained — the
    /// <see cref="Failed"/> count is still accurate, but only the first few concrete
    /// errors were kept.
    /// </summary>
    public bool RowErrorsTruncated { get; set; }

    public string Summary
    {
        get
        {
            // A run that failed shows Error, or a generic sentence when Error is null. Its counts
            // are not reported.
            if (!Ok) return Error ?? "The import couldn't run.";
            var parts = new List<string>();
            if (Failed > 0) parts.Add($"{Failed} failed");
            if (SkippedBlank > 0) parts.Add($"{SkippedBlank} blank skipped");
            if (Truncated) parts.Add("stopped at the import limit");
            var tail = parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "";
            // For example, Imported 8, TotalRows 10, Failed 1 and SkippedBlank 1 give "Imported 8
            // of 10 rows (1 failed, 1 blank skipped)."
            return $"Imported {Imported} of {TotalRows} row{(TotalRows == 1 ? "" : "s")}{tail}.";
        }
    }
}
