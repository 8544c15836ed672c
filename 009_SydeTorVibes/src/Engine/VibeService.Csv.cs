using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

public sealed partial class VibeService
{
    /// <summary>Most data rows one import reads; the rest are left out and the result says so.</summary>
    internal const int MaxCsvImportRows = 10_000;

    /// <summary>Most row errors one import result keeps.</summary>
    internal const int MaxCsvRowErrors = 50;

    private const int CsvSampleRows = 5;

    public Task<VibeCsvImportPreview> PreviewCsvImportAsync(VibeAppDefinition app, string csvText, CancellationToken ct = default, string? entityId = null)
    {
        var entity = app.Entity(entityId);
        var rows = VibeCsv.Parse(csvText);
        var preview = new VibeCsvImportPreview();
        if (rows.Count < 2)
        {
            preview.Error = "The CSV needs a header row and at least one row of data.";
            return Task.FromResult(preview);
        }
        preview.Ok = true;
        preview.Headers = rows[0].Select(h => h.Trim()).ToList();
        preview.DataRowCount = rows.Count - 1;
        preview.SampleRows = rows.Skip(1).Take(CsvSampleRows)
            .Select(r => Enumerable.Range(0, preview.Headers.Count).Select(i => i < r.Length ? r[i] : string.Empty).ToArray())
            .ToList();
        preview.SuggestedMap = SuggestCsvMap(entity, preview.Headers);
        return Task.FromResult(preview);
    }

    /// <summary>
    /// Imports each data row as a new record through the same validation as <see cref="CreateRecordAsync"/>; a row that fails
    /// is reported with its errors and the others go on. Blank rows are skipped. Without a column map the suggested one is
    /// used; columns mapped to no stored field are left out.
    /// </summary>
    public async Task<VibeCsvImportResult> ImportCsvAsync(VibeAppDefinition app, string csvText, IReadOnlyDictionary<int, string>? columnMap = null, CancellationToken ct = default, string? entityId = null)
    {
        var entity = app.Entity(entityId);
        var rows = VibeCsv.Parse(csvText);
        var result = new VibeCsvImportResult();
        if (rows.Count < 2)
        {
            result.Error = "The CSV needs a header row and at least one row of data.";
            return result;
        }

        var map = (columnMap ?? SuggestCsvMap(entity, rows[0]))
            .Where(kv => kv.Key >= 0 && entity.Field(kv.Value ?? string.Empty) is { IsStored: true })
            .ToDictionary(kv => kv.Key, kv => entity.Field(kv.Value)!.Name);
        if (map.Count == 0)
        {
            result.Error = "Match at least one column to a field before importing.";
            return result;
        }

        var data = rows.Skip(1).ToList();
        result.Ok = true;
        result.TotalRows = data.Count;
        if (data.Count > MaxCsvImportRows)
        {
            result.Truncated = true;
            data = data.Take(MaxCsvImportRows).ToList();
        }

        var assigned = VibeBatchAutoNumbers.NewAssignedSet(entity);
        for (var i = 0; i < data.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var row = data[i];
            if (row.All(string.IsNullOrWhiteSpace))
            {
                result.SkippedBlank++;
                continue;
            }

            var record = new VibeRecord { EntityId = entity.EntityId };
            foreach (var (column, name) in map)
            {
                record.Values[name] = column < row.Length ? row[column] : null;
            }
            var given = entity.Fields.Where(f => f.IsAutoNumber && !VibeAutoNumber.NeedsValue(f, record)).ToList();
            var error = VibeBatchAutoNumbers.ConflictWithAssigned(entity, record, assigned);
            if (error is null)
            {
                var (validation, saved) = await InsertAsync(app, entity, record, ct).ConfigureAwait(false);
                if (saved is not null)
                {
                    VibeBatchAutoNumbers.Remember(given, saved, assigned);
                    result.Imported++;
                    continue;
                }
                error = string.Join(" ", validation.Errors.Select(e => e.Message));
            }

            result.Failed++;
            if (result.RowErrors.Count < MaxCsvRowErrors) result.RowErrors.Add(new VibeCsvRowError(i + 1, error));
            else result.RowErrorsTruncated = true;
        }
        return result;
    }

    /// <summary>The query's records as CSV: a header of field labels, then one row per record in the schema's field order.</summary>
    public async Task<string> ExportCsvAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default, string? entityId = null)
    {
        var entity = app.Entity(entityId);
        var records = await _store.QueryRecordsAsync(app, query ?? new VibeQuery(), ct, entity.EntityId).ConfigureAwait(false);
        var rows = new List<IReadOnlyList<string?>>
        {
            entity.Fields.Select(f => string.IsNullOrWhiteSpace(f.Label) ? f.Name : f.Label).ToList(),
        };
        rows.AddRange(records.Select(r => entity.Fields
            .Select(f => f.IsComputed ? RawOf(r[f.Name]) : VibeValueCoercion.ToInputString(f, r[f.Name]))
            .ToList()));
        return VibeCsv.Write(rows);
    }

    /// <summary>Column index → stored field whose name, label or display code reads like the header (letters and digits only, ignoring case).</summary>
    private static Dictionary<int, string> SuggestCsvMap(VibeAppSchema entity, IReadOnlyList<string> headers)
    {
        var map = new Dictionary<int, string>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var key = Key(headers[i]);
            if (key.Length == 0) continue;
            var field = entity.Fields.FirstOrDefault(f => f.IsStored && !used.Contains(f.Name)
                && (Key(f.Name) == key || Key(f.Label) == key || Key(f.DisplayCode) == key));
            if (field is null) continue;
            used.Add(field.Name);
            map[i] = field.Name;
        }
        return map;

        static string Key(string? text) => new((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
