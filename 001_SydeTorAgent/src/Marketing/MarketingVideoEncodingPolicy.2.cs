/*
 * Checks video input. The frame count and the fixed 1080x1920 size at four seconds per scene come
 * first. Then each frame's size and PNG signature are checked before it goes to
 * MarketingMediaValidation.
 */
namespace SydeTor.Agent.Marketing;

public static class MarketingVideoEncodingPolicy
{
    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static void Validate(
        byte[][] pngFrames,
        int width,
        int height,
        int secondsPerScene)
    {
        if (pngFrames is not { Length: >= 2 and <= 6 }
            || width != 1080 || height != 1920 || secondsPerScene != 4)
        {
            throw new ArgumentException(
                "Choose two to six vertical scenes for this video.");
        }

        foreach (var frame in pngFrames)
        {
            // The minimum length of eight keeps AsSpan(0, 8) in range, so a short frame fails with
            // this ArgumentException instead of ArgumentOutOfRangeException.
            if (frame is not { Length: >= 8 and <= 8_388_608 }
                || !frame.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                throw new ArgumentException(
                    "A video scene is missing or too large.");
            }

            MarketingMediaValidation.Validate(frame, new MarketingCreativeAsset(
                Guid.Empty, Guid.Empty, "image/png", width, height,
                null, "", ""));
        }
    }
}
