/*
 * Copies an app out as a package and installs a package as a new app. Export reads the stored app
 * and appends every entity's query results to one flat record list. Import deep-copies the
 * package's app, gives the copy a fresh id, a blank slug and the requested tool approval, and
 * saves it as new. It then inserts each record only if it still validates against the copy's
 * fields; records that fail are counted and reported as a warning rather than failing the install.
 * The JSON entry point parses first and turns a format error into a failed result.
 */
using System.Data.Common;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;

namespace SydeTor.Vibes;

public sealed partial class VibeService
{
    /// <summary>A copy of the app and, unless told otherwise, the records of every entity.</summary>
    public async Task<VibePackage> ExportPackageAsync(string appId, bool includeRecords = true, CancellationToken ct = default)
    {
        // A missing app throws here rather than producing an empty package.
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("That app no longer exists.");
        var package = new VibePackage { App = app };
        if (includeRecords)
        {
            // Records of all entities go into one list, so import has only each record's EntityId
            // to route it back to its entity.
            foreach (var entity in app.Entities)
            {
                package.Records.AddRange(await _store.QueryRecordsAsync(app, new VibeQuery(), ct, entity.EntityId).ConfigureAwait(false));
            }
        }
        return package;
    }

    /// <summary>
    /// Installs the package as a new app (new id, a free slug, optionally a new name) with its tools approved or not as
    /// asked, then its records (unless left out). A record that no longer fits the app's fields is left out and counted in
    /// the warning.
    /// </summary>
    public async Task<VibeBuildResult> ImportPackageAsync(VibePackage package, bool includeRecords = true, string? newName = null, bool approveImportedTools = true,
        VibeProvenance? provenance = null, CancellationToken ct = default)
    {
        if (package?.App is null)
        {
            return new VibeBuildResult { Success = false, Message = "The package holds no app." };
        }

        // Working on a copy keeps the id, slug, pin and tool changes below out of the caller's
        // package object.
        var app = Clone(package.App);
        app.Id = Guid.NewGuid().ToString("n");
        if (!string.IsNullOrWhiteSpace(newName)) app.Name = newName.Trim();
        // A blank slug makes UniqueSlugAsync derive a free slug from the (possibly new) name, so
        // an imported copy never reuses the package's slug.
        app.Slug = string.Empty;
        app.Pinned = false;
        app.CreatedUtc = app.UpdatedUtc = DateTime.UtcNow;
        // An explicit provenance wins, then the package's own, then an empty one.
        app.Provenance = provenance ?? app.Provenance ?? new VibeProvenance();
        foreach (var tool in app.Tools)
        {
            tool.Approved = approveImportedTools;
        }
        // The app is stored before any record so the inserts below have an app to write into.
        await SaveNewAsync(app, ct).ConfigureAwait(false);

        int imported = 0, skipped = 0;
        // Either includeRecords set to false or a null record list gives an empty loop and a
        // record-free install.
        foreach (var source in includeRecords ? package.Records ?? [] : [])
        {
            if (source is null) continue;
            var entity = app.Entity(source.EntityId);
            var record = new VibeRecord
            {
                Id = string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("n") : source.Id,
                EntityId = entity.EntityId,
                Values = (source.Values ?? []).ToDictionary(kv => kv.Key, kv => (object?)RawOf(kv.Value)),
            };
            // Values go through RawOf first so deserialized stored forms become typed text the
            // validator can coerce again. Import inserts straight into the store, so no history
            // row is written, no uniqueness check runs and no change rules run.
            if (!VibeRecordValidator.ValidateAndCoerce(entity, record).IsValid)
            {
                skipped++;
                continue;
            }
            try
            {
                await _store.InsertRecordAsync(app, record, ct, entity.EntityId).ConfigureAwait(false);
                imported++;
            }
            catch (DbException)
            {
                skipped++;
            }
        }

        // For example, 1 imported and 2 skipped give “Installed “X” with 1 record.” plus “2
        // records didn't fit the app's fields and were left out.”
        return new VibeBuildResult
        {
            Success = true,
            App = app,
            Message = $"Installed “{app.Name}”" + (imported > 0 ? $" with {imported} record{(imported == 1 ? "" : "s")}" : string.Empty) + ".",
            Warning = skipped > 0 ? $"{skipped} record{(skipped == 1 ? " didn't" : "s didn't")} fit the app's fields and {(skipped == 1 ? "was" : "were")} left out." : null,
        };
    }

    public Task<VibeBuildResult> ImportPackageJsonAsync(string packageJson, bool includeRecords = true, string? newName = null, bool approveImportedTools = true,
        VibeProvenance? provenance = null, CancellationToken ct = default)
    {
        VibePackage package;
        try
        {
            package = VibePackager.FromJson(packageJson);
        }
        catch (VibePackageFormatException ex)
        {
            // A malformed package comes back as a completed failed result instead of an exception.
            return Task.FromResult(new VibeBuildResult { Success = false, Message = ex.Message });
        }
        return ImportPackageAsync(package, includeRecords, newName, approveImportedTools, provenance, ct);
    }
}
