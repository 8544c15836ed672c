/*
 * Tests check the signed update client against a small HTTP listener on loopback. Serve starts the
 * listener on a free port and serves whatever bytes the test puts in its dictionary under each
 * path. The test signs a manifest with a fresh key pair and publishes it there. It then checks
 * that reading, version comparison and installer download accept only a signed manifest for the
 * client's app, channel and platform, and an installer whose digest matches the signed one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.Packaging;

// The tests take loopback ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.Abstractions.Tests;

public class SignedAppUpdateClientTests
{
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("echo install");

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped again so that
        // HttpListener can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static (HttpListener Server, string Prefix, Dictionary<string, byte[]> Files) Serve()
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        var files = new Dictionary<string, byte[]>();
        // This background loop answers requests until the listener stops; the test never awaits
        // it.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // Once Stop is called in the test's finally, the pending wait throws and the loop
                // ends.
                try { context = await server.GetContextAsync(); } catch { return; }
                // The dictionary is read again on each request, so bytes the test changes later,
                // as at 438, are served from then on; any path not in it gets a 404 with an empty
                // body.
                var found = files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return (server, prefix, files);
    }

    private static SignedAppReleaseManifest Signed(SignedAppReleaseManifest manifest, string privateKeyPem)
        => manifest with { Signature = PublisherSigning.Sign(SignedAppReleaseSigning.CanonicalDocument(manifest), privateKeyPem) };

    [Fact]
    public async Task Reads_a_signed_release_and_refuses_tampering()
    {
        var (privateKey, publicKey) = PublisherSigning.GenerateKeyPair();
        var (server, prefix, files) = Serve();
        try
        {
            files["/install.sh"] = Script;
            var manifest = Signed(new SignedAppReleaseManifest
            {
                AppName = "Vibes",
                Channel = "stable",
                Assets = [new(SignedAppReleasePlatform.Windows, "2.1.0", new Uri("https://updates.invalid/install.sh"), PublisherSigning.Sha256Hex(Script))],
            }, privateKey);
            // The manifest is written with web defaults, the JSON shape the client is expected to
            // read.
            files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            using var http = new HttpClient();
            var client = new SignedAppUpdateClient(http, "Vibes", "stable", publicKey, SignedAppReleasePlatform.Windows);

            var read = await client.ReadAsync(new Uri(prefix + "manifest.json"));
            // IsNewer is true only when the installed version is lower than the release: 2.0.9 is
            // older than 2.1.0, but 2.1.0 itself is not.
            Assert.True(client.IsNewer(read, "2.0.9"));
            Assert.False(client.IsNewer(read, "2.1.0"));

            // An unsigned change, a foreign channel or a release for another platform is refused.
            Assert.Throws<InvalidDataException>(() => client.Validate(read with { Channel = "beta" }));
            // Re-signing with the right key does not help: the channel is checked apart from the
            // signature.
            Assert.Throws<InvalidDataException>(() => client.Validate(Signed(read with { Channel = "beta" }, privateKey)));
            Assert.Throws<InvalidDataException>(() =>
                new SignedAppUpdateClient(http, "Vibes", "stable", publicKey, SignedAppReleasePlatform.Mac).Validate(read));
            var (otherKey, _) = PublisherSigning.GenerateKeyPair();
            Assert.Throws<InvalidDataException>(() => client.Validate(Signed(read, otherKey)));

            // A script served over loopback HTTP is downloaded only when its digest matches the signed one.
            var local = Signed(read with { Assets = [read.Assets[0] with { ScriptUrl = new Uri(prefix + "install.sh") }] }, privateKey);
            Assert.Equal(Script, await client.ReadInstallerAsync(local));
            files["/install.sh"] = Encoding.UTF8.GetBytes("echo tampered");
            // The served script no longer matches the signed digest, so the download is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadInstallerAsync(local));
        }
        finally
        {
            // Stopping the listener also ends the loop started in Serve.
            server.Stop();
        }
    }
}
