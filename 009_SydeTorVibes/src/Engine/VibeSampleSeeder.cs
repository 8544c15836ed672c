using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Samples;

/// <summary>A ready-made app the gallery offers as a template, with a one-line pitch.</summary>
public sealed record VibeSample(VibeAppDefinition App, string Pitch);

/// <summary>The samples: the offline generator's built-in apps.</summary>
public static class VibeSampleLibrary
{
    /// <summary>Fresh copies on every call, so installing one never changes another.</summary>
    public static IReadOnlyList<VibeSample> All() =>
        VibeAppTemplates.All.Select(t => new VibeSample(t.Build(), t.Pitch)).ToList();
}

/// <summary>Installs samples through the engine, each as a new app of its own.</summary>
public static class VibeSampleSeeder
{
    public static async Task<VibeAppDefinition> InstallAsync(IVibeService vibes, VibeSample sample, CancellationToken ct = default)
    {
        var result = await vibes.ImportPackageAsync(new VibePackage { App = sample.App }, ct: ct).ConfigureAwait(false);
        return result is { Success: true, App: { } app } ? app : throw new InvalidOperationException(result.Message ?? "The sample could not be installed.");
    }

    public static async Task InstallAllAsync(IVibeService vibes, CancellationToken ct = default)
    {
        foreach (var sample in VibeSampleLibrary.All())
        {
            await InstallAsync(vibes, sample, ct).ConfigureAwait(false);
        }
    }
}
