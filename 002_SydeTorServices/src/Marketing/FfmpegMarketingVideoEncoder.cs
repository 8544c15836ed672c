/*
 * Writes the checked PNG frames into a new temporary folder as numbered files and runs ffmpeg on
 * them as an image sequence. It then returns the bytes of the MP4 that ffmpeg produced. If the
 * wait is cancelled, the ffmpeg process tree is killed, and the folder is deleted on every path
 * out of the method.
 */
using System.Diagnostics;
using System.Globalization;
using SydeTor.Agent.Marketing;

namespace SydeTor.Services.Marketing;

/// <summary>
/// Encodes a creative's PNG scenes into an H.264 MP4 with a local ffmpeg executable: each scene is
/// shown for the given seconds. The frames are checked by <see cref="MarketingVideoEncodingPolicy"/>
/// first, and work happens in a temporary folder that is removed afterwards.
/// </summary>
public sealed class FfmpegMarketingVideoEncoder(string ffmpegPath) : IMarketingVideoEncoder
{
    public async Task<byte[]> EncodeAsync(byte[][] pngFrames, int width, int height, int secondsPerScene, CancellationToken cancellationToken = default)
    {
        MarketingVideoEncodingPolicy.Validate(pngFrames, width, height, secondsPerScene);
        var folder = Path.Combine(Path.GetTempPath(), "marketing-video-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(folder);
        try
        {
            // Frames are named scene00.png, scene01.png and so on in array order, so the
            // scene%02d.png input pattern keeps the scenes in that order.
            for (var i = 0; i < pngFrames.Length; i++)
                await File.WriteAllBytesAsync(Path.Combine(folder, $"scene{i:D2}.png"), pngFrames[i], cancellationToken).ConfigureAwait(false);
            var output = Path.Combine(folder, "video.mp4");
            var start = new ProcessStartInfo(ffmpegPath)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // An input rate of 1/secondsPerScene shows each image for that many seconds; for
            // example, 4 gives 0.25 frames per second. The fps=30 filter then repeats frames to
            // make 30 fps output.
            foreach (var arg in new[]
            {
                "-y", "-loglevel", "error",
                "-framerate", "1/" + secondsPerScene.ToString(CultureInfo.InvariantCulture),
                "-i", Path.Combine(folder, "scene%02d.png"),
                "-vf", $"scale={width}:{height},fps=30",
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "+faststart",
                output,
            })
                start.ArgumentList.Add(arg);

            using var process = Process.Start(start) ?? throw new InvalidOperationException("The video encoder could not be started.");
            // Standard error is read as a pending task while standard output is drained, so
            // neither pipe fills and stalls ffmpeg.
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the wait does not stop ffmpeg itself, so the process and its children
                // are killed before the cancellation is rethrown.
                process.Kill(entireProcessTree: true);
                throw;
            }
            if (process.ExitCode != 0 || !File.Exists(output))
                throw new InvalidOperationException("The video encoder failed: " + (await errors.ConfigureAwait(false)).Trim());
            return await File.ReadAllBytesAsync(output, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A failed delete is ignored so that it does not replace the result or an exception
            // already being thrown.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }
}
