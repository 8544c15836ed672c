/*
 * Finds model servers on this host and turns each into a configured model source.
 * ListeningEndpoints maps active TCP listeners on loopback or wildcard addresses to loopback "/v1"
 * URIs. DiscoverAsync takes candidate URIs, such as that list, and drops any that are not
 * loopback, not plain http, or on an excluded port. It probes the rest through the catalog, at
 * most eight at a time with a 750 ms limit each. It returns one source for each endpoint that
 * reports a usable model. A failing endpoint yields nothing; only the caller's own cancellation is
 * rethrown.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Finds model servers that are already serving on this host.
/// </summary>
public sealed class LocalModelServerDiscovery
{
    private readonly ConfiguredModelCatalog _catalog;

    public LocalModelServerDiscovery(ConfiguredModelCatalog catalog) => _catalog = catalog;

    public static IReadOnlyList<Uri> ListeningEndpoints()
    {
        try
        {
            return [.. IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Where(static e => IPAddress.IsLoopback(e.Address) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any))
                .Select(static e => new Uri($"http://{(e.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[::1]" : "127.0.0.1")}:{e.Port}/v1"))
                .Distinct()];
        }
        catch (NetworkInformationException) { return []; }
        catch (PlatformNotSupportedException) { return []; }
    }

    public async Task<IReadOnlyList<ConfiguredModelSource>> DiscoverAsync(
        IEnumerable<Uri> endpoints,
        IEnumerable<string> excludedEndpoints,
        CancellationToken ct = default)
    {
        var excluded = excludedEndpoints
            .Select(static e => Uri.TryCreate(e, UriKind.Absolute, out var u) ? u : null)
            .OfType<Uri>()
            .Where(static u => u.IsLoopback)
            .Select(static u => u.Port)
            .ToHashSet();

        using var gate = new SemaphoreSlim(8);

        // Only the first URI for each port is kept, so IPv4 and IPv6 forms of one server are
        // probed once.
        var candidates = endpoints.Where(u => u.IsLoopback && u.Scheme == "http" && !excluded.Contains(u.Port))
            .DistinctBy(static u => u.Port)
            .Select(async endpoint =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The linked source is cancelled by either the caller or the 750 ms limit. The
                    // filter on the catch below tells these two cases apart.
                    timeout.CancelAfter(TimeSpan.FromMilliseconds(750));
                    var source = new ConfiguredModelSource
                    {
                        Id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(endpoint.AbsoluteUri)))[..32].ToLowerInvariant(),
                        Name = $"local-{endpoint.Port}",
                        Kind = "Compatible",
                        Endpoint = endpoint.AbsoluteUri.TrimEnd('/'),
                        RequiresApiKey = false
                    };
                    var models = await _catalog.DiscoverAsync(source, timeout.Token).ConfigureAwait(false);
                    // This picks the first listed model that is neither a fully qualified path nor
                    // a file URI.
                    string? model = models.FirstOrDefault(static m => !System.IO.Path.IsPathFullyQualified(m) && (!Uri.TryCreate(m, UriKind.Absolute, out var u) || !u.IsFile));
                    return model is null ? null : source with { Model = model };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { return null; }
                finally { gate.Release(); }
            });

        // Endpoints that failed or had no usable model return null and are removed here.
        return (await Task.WhenAll(candidates).ConfigureAwait(false)).OfType<ConfiguredModelSource>().ToArray();
    }
}
