namespace SydeTor.Vibes.Models;

/// <summary>Parsed CSV file — headers from row 0, at least one data row.</summary>
public sealed class VibeCsvImportPreview
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public List<string> Headers { get; set; } = [];

    /// <summary>
    /// This is the full data-row count, excluding the header row. SampleRows holds only a sample,
    /// so it can be shorter.
    /// </summary>
    public int DataRowCount { get; set; }

    /// <summary>Sample data rows, each aligned to <see cref="Headers"/> length.</summary>
    public List<string[]> SampleRows { get; set; } = [];

    /// <summary>Best-effort column index → schema field name (or "skip").</summary>
    public Dictionary<int, string> SuggestedMap { get; set; } = [];
}
