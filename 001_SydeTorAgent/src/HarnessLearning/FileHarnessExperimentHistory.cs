/*
 * Keeps each experiment report in its own indented JSON file in one directory, and reads back the
 * reports for a given scope, oldest first. Both methods call the supplied ensureCurrentScope
 * delegate before touching the disk, so if it throws, nothing is read or written. A write goes to
 * a .tmp file that is then renamed, and reads only look for *.json names.
 */
using System.Text.Json;

namespace SydeTor.HarnessLearning;

/// <summary>
/// Experiment reports kept one file each in a directory. Every read and write first checks that
/// the owning scope is still current.
/// </summary>
public sealed class FileHarnessExperimentHistory(string directory, Action ensureCurrentScope)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public async Task<IReadOnlyList<HarnessExperimentReport>> ReadAsync(HarnessExperimentScope scope, CancellationToken ct)
    {
        ensureCurrentScope();
        // A missing directory yields an empty list and is not created here.
        if (!Directory.Exists(directory)) return [];
        var reports = new List<HarnessExperimentReport>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            await using var stream = File.OpenRead(file);
            HarnessExperimentReport? report;
            try { report = await JsonSerializer.DeserializeAsync<HarnessExperimentReport>(stream, Json, ct).ConfigureAwait(false); }
            catch (JsonException) { continue; }
            if (report is not null && report.Scope == scope) reports.Add(report);
        }
        return reports.OrderBy(r => r.CompletedAt).ToArray();
    }

    public async Task AppendAsync(HarnessExperimentReport report, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(report);
        ensureCurrentScope();
        Directory.CreateDirectory(directory);
        // A UTC timestamp to the millisecond plus a random GUID, so two reports with the same
        // CompletedAt still get distinct names.
        var name = report.CompletedAt.UtcDateTime.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json";
        var temporary = Path.Combine(directory, name + ".tmp");
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(report, Json), ct).ConfigureAwait(false);
        File.Move(temporary, Path.Combine(directory, name));
    }
}
