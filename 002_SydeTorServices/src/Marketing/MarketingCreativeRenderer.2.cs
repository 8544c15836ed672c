/*
 * Turns marketing creative definitions into PNG frames drawn with SkiaSharp and, for the Video
 * format, packs those frames into an MP4 through the video encoder. RenderAsync checks the batch
 * and skips text-only formats. It picks a frame height for each creative and renders one frame per
 * scene, either around a supplied observed image (RenderVisualFrame) or from text alone
 * (RenderFrame, which hands 1920-high frames to RenderVerticalTextFrame). All copy passes through
 * DrawFit or DrawWrapped, which shrink the font until the text fits and throw at a floor. Asset
 * hashes each output and gives it an id derived from that hash; the running asset count and size
 * are bounded after each creative.
 */
using System.Security.Cryptography;
using SkiaSharp;
using SydeTor.Agent.Marketing;

namespace SydeTor.Services.Marketing;

public sealed class MarketingCreativeRenderer : IMarketingVisualCreativeRenderer
{
    /// <summary>
    /// Can be null; only Video creatives need it, and without it they throw when rendered.
    /// </summary>
    private readonly IMarketingVideoEncoder? encoder;

    public MarketingCreativeRenderer(string? ffmpegPath = null, IMarketingVideoEncoder? videoEncoder = null)
    {
        // An explicit encoder takes precedence; otherwise a non-blank ffmpeg path builds an ffmpeg
        // encoder, and with neither the renderer has no encoder.
        this.encoder = videoEncoder ?? (!string.IsNullOrWhiteSpace(ffmpegPath) ? new FfmpegMarketingVideoEncoder(ffmpegPath) : null);
    }

    public Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        CancellationToken cancellationToken = default)
    {
        // Passes an empty visuals array, so any scene that names a VisualAssetId fails its lookup
        // and throws.
        return RenderAsync(creatives, businessName, [], cancellationToken);
    }

    public Task<MarketingCreativeAsset[]> RenderAsync(
        MarketingCreativeDefinition[] creatives,
        string businessName,
        MarketingVisualContent[] visuals,
        CancellationToken cancellationToken = default)
    {
        // The drawing runs on the thread pool. The token cancels the task before it starts and is
        // also checked before each creative.
        return Task.Run(async () =>
        {
            // Accepts 1 to 12 creatives and a non-blank business name of at most 200 characters.
            if (creatives is null || creatives.Length is < 1 or > 12 || string.IsNullOrWhiteSpace(businessName) || businessName.Length > 200)
            {
                throw new ArgumentException("Choose a business and a small batch of creative work.");
            }

            var result = new List<MarketingCreativeAsset>();
            foreach (var creative in creatives)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The binding is built from fixed renderer values and the creative's planned date
                // so the shared campaign policy check can run here.
                var binding = new MarketingGoalBinding("renderer", 1, "renderer", new string('A', 64), 1, creative.PlannedDate);
                MarketingCampaignPolicy.ValidateCreative(creative, binding, creative.SourceIds);
                // Email, Blog and Post creatives are validated but produce no media.
                if (creative.Format is "Email" or "Blog" or "Post")
                {
                    continue;
                }

                // TikTok or Video gives a 1080x1920 frame, anything else 1080x1350; the frame
                // renderers also treat 1920 as the switch to vertical layout.
                var height = creative.Channel == "TikTok" || creative.Format == "Video" ? 1920 : 1350;
                // A scene with a VisualAssetId must match exactly one visual by Source.Id: none
                // throws the message below, and duplicates make SingleOrDefault throw. TikTok
                // frames omit the business name.
                var frames = creative.Scenes.Select((scene, index) => scene.VisualAssetId is { } visualId
                    ? RenderVisualFrame(
                        scene,
                        creative.Channel == "TikTok" ? null : businessName,
                        height,
                        visuals.SingleOrDefault(item => item.Source.Id == visualId)
                            ?? throw new ArgumentException("A scene's observed image is missing."))
                    : RenderFrame(
                        scene,
                        creative.Channel == "TikTok" ? null : businessName,
                        height,
                        index,
                        creative.Scenes.Length)).ToArray();
                if (creative.Format == "Video")
                {
                    if (encoder is null)
                    {
                        throw new InvalidOperationException("Video creation needs a video encoder on this computer. Use the Windows app's built-in encoder, or configure one for this host.");
                    }

                    // The duration recorded for the asset is frames.Length * 4, so three scenes
                    // give 12.
                    var video = await encoder.EncodeAsync(frames, 1080, height, 4, cancellationToken).ConfigureAwait(false);
                    // Checks the encoded bytes against the expected mime type, 1080 width, height
                    // and duration before Asset computes the real id and hash.
                    MarketingMediaValidation.Validate(video, new MarketingCreativeAsset(creative.Id, Guid.Empty, "video/mp4", 1080, height, frames.Length * 4, "", ""));
                    result.Add(Asset(creative.Id, video, "video/mp4", height, frames.Length * 4));
                }
                else
                {
                    // Non-video creatives yield one PNG asset per scene, in scene order.
                    foreach (var frame in frames)
                    {
                        result.Add(Asset(creative.Id, frame, "image/png", height));
                    }
                }
                // Checked after every creative across all assets so far: at most 60 assets and
                // about 20 MiB decoded. Base64 length times 3/4 estimates the byte count
                // (4,000,000 characters is about 3,000,000 bytes); long arithmetic keeps the sum
                // from overflowing.
                if (result.Count > 60 ||
                    result.Sum(asset => asset.Base64.Length * 3L / 4) > 20L * 1024 * 1024)
                {
                    throw new InvalidOperationException("The finished media exceeds this campaign's bounded package. Prepare a smaller batch.");
                }
            }

            return result.ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Composes a scene over an observed image: blurred full-bleed copy, dark scrim, text, and the
    /// sharp image framed in a light rounded mat.
    /// </summary>
    private static byte[] RenderVisualFrame(
        MarketingCreativeScene scene,
        string? businessName,
        int height,
        MarketingVisualContent visual)
    {
        MarketingVisualPolicy.ValidateSource(
            visual.Source,
            visual.Source.Website,
            visual.Source.ContextHash);
        // Convert.ToHexString yields uppercase hex, so Source.Sha256 must be stored in uppercase
        // to match.
        if (visual.PngBytes.Length > 4 * 1024 * 1024 ||
            Convert.ToHexString(SHA256.HashData(visual.PngBytes)) != visual.Source.Sha256)
        {
            throw new InvalidDataException("The observed image changed before composition.");
        }
        MarketingMediaValidation.ValidateSourcePng(visual.PngBytes, visual.Source.Width, visual.Source.Height);
        // For example, 1200x400 passes (400 >= 320, 1200 >= 640), but 600x600 fails because its
        // long side is under 640.
        if (Math.Min(visual.Source.Width, visual.Source.Height) < 320 ||
            Math.Max(visual.Source.Width, visual.Source.Height) < 640)
        {
            throw new ArgumentException("Choose a larger product photo or screenshot: at least 640 pixels along one side and 320 along the other.");
        }

        using var source = SKBitmap.Decode(visual.PngBytes)
            ?? throw new InvalidDataException("The observed image is unreadable.");
        // The decoded bitmap must match the declared dimensions as well as the hash.
        if (source.Width != visual.Source.Width || source.Height != visual.Source.Height)
        {
            throw new InvalidDataException("The observed image dimensions changed.");
        }
        using var surface = SKSurface.Create(new SKImageInfo(1080, height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("The artwork renderer could not start.");
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(15, 29, 42));
        // Cover scaling so the blurred copy fills the canvas: a 1600x900 source on 1080x1350 takes
        // max(0.675, 1.5) = 1.5, giving 2400x1350 offset by -660 horizontally.
        var scale = Math.Max(1080f / source.Width, (float)height / source.Height);
        using (var background = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(28, 28) })
        {
            canvas.DrawBitmap(source, SKRect.Create(
                (1080 - source.Width * scale) / 2,
                (height - source.Height * scale) / 2,
                source.Width * scale,
                source.Height * scale), background);
        }
        // Alpha 210 darkens the blurred background enough for white text to read over it.
        using var scrim = new SKPaint { Color = new SKColor(7, 19, 31, 210) };
        canvas.DrawRect(new SKRect(0, 0, 1080, height), scrim);
        using var heading = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var body = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        var vertical = height == 1920;
        var margin = vertical ? 120 : 72;
        var textWidth = vertical ? 780 : 920;
        if (businessName is not null)
        {
            using var label = new SKFont(heading, 29);
            DrawFit(canvas, businessName, margin, vertical ? 220 : 103, textWidth, label, paint);
        }
        // The headline top is 280 in vertical layout; otherwise it is 145 below a business-name
        // label, or 105 without one.
        var headingBottom = DrawWrapped(canvas, scene.Headline, margin, vertical ? 280 : businessName is null ? 105 : 145, textWidth, vertical ? 180 : 175, heading, vertical ? 72 : 66, 44, paint, vertical);
        var hasBody = !string.IsNullOrWhiteSpace(scene.SupportingText);
        var bodyTop = headingBottom + 36;
        // Space reserved below the image for body text (168) and call to action (86). With both,
        // the vertical media box ends at 1320 - 254 = 1066.
        var footerHeight = (hasBody ? 168 : 0) + (string.IsNullOrWhiteSpace(scene.CallToAction) ? 0 : 86);
        var mediaBox = vertical
            ? new SKRect(120, bodyTop, 900, 1320 - footerHeight)
            : new SKRect(48, 350, 1032, height - (hasBody ? 350 : 230));
        // Contain scaling inside the box with 12 pixels of padding per side, so the whole image
        // stays visible.
        var imageScale = Math.Min((mediaBox.Width - 24) / source.Width, (mediaBox.Height - 24) / source.Height);
        var width = source.Width * imageScale;
        var mediaHeight = source.Height * imageScale;
        // Vertical layout pins the image near the top of the box so the text can follow it;
        // horizontal layout centres it vertically.
        var target = SKRect.Create(mediaBox.MidX - width / 2, vertical ? mediaBox.Top + 12 : mediaBox.MidY - mediaHeight / 2, width, mediaHeight);
        var frame = target;
        // The 12-pixel inflation matches the padding, so the mat fills exactly the space taken
        // from the box.
        frame.Inflate(12, 12);
        paint.Color = new SKColor(241, 244, 247);
        canvas.DrawRoundRect(frame, 18, 18, paint);
        canvas.DrawBitmap(source, target);
        // The mat colour was set on the shared paint, so white is restored before drawing text.
        paint.Color = SKColors.White;
        var y = target.Bottom + 12;
        if (hasBody)
        {
            // Vertical body text flows 28 below the image; horizontal body text sits at a fixed
            // height - 290 whatever the image size.
            y = DrawWrapped(canvas, scene.SupportingText, margin, vertical ? y + 28 : height - 290, textWidth, vertical ? 140 : 110, body, vertical ? 34 : 36, 24, paint, vertical);
        }
        if (!string.IsNullOrWhiteSpace(scene.CallToAction))
        {
            using var cta = new SKFont(heading, 34);
            DrawFit(canvas, scene.CallToAction, margin, vertical ? y + 66 : height - 135, vertical ? 780 : 936, cta, paint);
        }
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// Rejects any single asset over 8 MiB. The id is SHA-256 over 48 bytes (the creative Guid's 16
    /// bytes, then the 32-byte content hash), truncated to 16 bytes, so the same creative and bytes
    /// always give the same id.
    /// </summary>
    private static MarketingCreativeAsset Asset(
        Guid creative,
        byte[] bytes,
        string mime,
        int height,
        double? duration = null)
    {
        if (bytes.Length > 8 * 1024 * 1024)
        {
            throw new InvalidOperationException("The finished media is too large. Use fewer scenes.");
        }
        var hash = SHA256.HashData(bytes);
        Span<byte> salt = stackalloc byte[48];
        creative.TryWriteBytes(salt);
        hash.CopyTo(salt[16..]);
        var id = new Guid(SHA256.HashData(salt)[..16]);
        return new(creative, id, mime, 1080, height, duration, Convert.ToHexString(hash), Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Text-only frame on a light background with optional brand bar, accent circle, headline,
    /// body, call to action and scene progress.
    /// </summary>
    private static byte[] RenderFrame(
        MarketingCreativeScene scene,
        string? businessName,
        int height,
        int index,
        int total)
    {
        // 1920-high frames use the dark vertical design, which ignores index and total.
        if (height == 1920)
        {
            return RenderVerticalTextFrame(scene, businessName);
        }
        using var surface = SKSurface.Create(new SKImageInfo(1080, height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("The image renderer could not start.");
        var canvas = surface.Canvas;
        var ink = new SKColor(22, 36, 48);
        var warm = new SKColor(246, 247, 242);
        var accent = new SKColor(155, 229, 209);
        canvas.Clear(warm);
        using var ruleFill = new SKPaint { IsAntialias = true, Color = ink };
        using var headingFace = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var bodyFace = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
        using var brandFont = new SKFont(headingFace, 29);
        using var numberFont = new SKFont(bodyFace, 24);

        if (businessName is not null)
        {
            canvas.DrawRoundRect(new SKRect(72, 70, 1008, 150), 40, 40, ruleFill);
            ruleFill.Color = warm;
            DrawFit(canvas, businessName, 104, 121, 790, brandFont, ruleFill);
            // The scene number is zero-padded to two digits: index 0 prints "01".
            canvas.DrawText($"{index + 1:00}", 920, 121, numberFont, ruleFill);
        }

        ruleFill.Color = accent;
        // Centre 990 with radius 245 pushes most of the circle past the 1080-wide canvas edge.
        canvas.DrawCircle(990, height * 0.46f, 245, ruleFill);
        ruleFill.Color = ink;
        canvas.DrawRoundRect(new SKRect(72, height * 0.22f, 188, height * 0.22f + 12), 6, 6, ruleFill);

        var top = height * 0.28f;
        // For height 1350 the headline starts at 378 with up to 391.5 pixels of height.
        var headingBottom = DrawWrapped(canvas, scene.Headline, 72, top, 890, height * 0.29f, headingFace, 88, 58, ruleFill);
        ruleFill.Color = new SKColor(65, 81, 92);
        // DrawWrapped returns top for blank text, so an empty supporting line simply draws
        // nothing.
        DrawWrapped(canvas, scene.SupportingText, 76, headingBottom + 65, 840, height * 0.16f, bodyFace, 38, 28, ruleFill);

        ruleFill.Color = ink;
        var ctaTop = height - 250;
        canvas.DrawLine(76, ctaTop - 40, 1004, ctaTop - 40, ruleFill);
        if (!string.IsNullOrWhiteSpace(scene.CallToAction))
        {
            using var ctaFont = new SKFont(headingFace, 34);
            DrawFit(canvas, scene.CallToAction, 76, ctaTop + 25, 850, ctaFont, ruleFill);
            // These three lines draw an arrow to the right of the call to action.
            canvas.DrawLine(932, ctaTop + 14, 992, ctaTop + 14, ruleFill);
            canvas.DrawLine(974, ctaTop - 3, 992, ctaTop + 14, ruleFill);
            canvas.DrawLine(974, ctaTop + 31, 992, ctaTop + 14, ruleFill);
        }

        // Progress pills appear only for multi-scene creatives: each is 32 wide on a 46-pixel
        // stride, and the current scene is drawn in ink.
        if (total > 1)
        {
            for (var item = 0; item < total; item++)
            {
                ruleFill.Color = item == index ? ink : new SKColor(198, 207, 204);
                canvas.DrawRoundRect(new SKRect(76 + item * 46, height - 100, 108 + item * 46, height - 93), 3, 3, ruleFill);
            }
            ruleFill.Color = ink;
            canvas.DrawText($"{index + 1} / {total}", 918, height - 82, numberFont, ruleFill);
        }

        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// Dark 1080x1920 text frame whose blocks stack downward from the measured bottom of the block
    /// above.
    /// </summary>
    private static byte[] RenderVerticalTextFrame(MarketingCreativeScene scene, string? businessName)
    {
        using var surface = SKSurface.Create(new SKImageInfo(1080, 1920, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("The artwork renderer could not start.");
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(15, 29, 42));
        using var heading = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var body = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        if (businessName is not null)
        {
            using var label = new SKFont(heading, 29);
            DrawFit(canvas, businessName, 120, 220, 780, label, paint);
        }
        var y = DrawWrapped(canvas, scene.Headline, 120, 400, 780, 310, heading, 88, 44, paint, measuredBottom: true);
        if (!string.IsNullOrWhiteSpace(scene.SupportingText))
        {
            y = DrawWrapped(canvas, scene.SupportingText, 120, y + 48, 780, 260, body, 38, 24, paint, measuredBottom: true);
        }
        if (!string.IsNullOrWhiteSpace(scene.CallToAction))
        {
            using var cta = new SKFont(heading, 34);
            DrawFit(canvas, scene.CallToAction, 120, y + 66, 780, cta, paint);
        }
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// Shrinks the font by 1 point down to 18, then throws if the text still overflows. It changes
    /// the size of the caller's font object.
    /// </summary>
    private static void DrawFit(SKCanvas canvas, string text, float x, float baseline, float width, SKFont font, SKPaint paint)
    {
        while (font.MeasureText(text) > width && font.Size > 18)
        {
            font.Size -= 1;
        }
        if (font.MeasureText(text) > width)
        {
            throw new ArgumentException("The business name or call to action is too long for this image.");
        }
        canvas.DrawText(text, x, baseline, font, paint);
    }

    /// <summary>
    /// Wraps text and steps the size down by 2 until it fits, then draws it and returns the block's
    /// bottom edge.
    /// </summary>
    private static float DrawWrapped(
        SKCanvas canvas,
        string text,
        float x,
        float top,
        float width,
        float maxHeight,
        SKTypeface face,
        float size,
        float minimum,
        SKPaint paint,
        bool measuredBottom = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return top;
        }
        using var font = new SKFont(face, size);
        List<string> lines;
        while (true)
        {
            lines = Wrap(text, font, width);
            // Line height is 1.18 times the size. At 88, three lines need 311.5 and overflow a 310
            // limit, so the size drops to 86 (304.4). Every line is also measured, because a
            // single overlong word can exceed the width.
            if (lines.Count * font.Size * 1.18f <= maxHeight && lines.All(line => font.MeasureText(line) <= width))
            {
                break;
            }
            if (font.Size <= minimum)
            {
                throw new ArgumentException("The creative copy does not fit. Shorten the headline or supporting sentence.");
            }
            font.Size -= 2;
        }

        // The first baseline sits one font size below top.
        var y = top + font.Size;
        foreach (var line in lines)
        {
            canvas.DrawText(line, x, y, font, paint);
            y += font.Size * 1.18f;
        }
        // measuredBottom gives the last baseline plus the font's descent; otherwise the result is
        // the last baseline plus one font size.
        return measuredBottom
            ? y - font.Size * 1.18f + font.Metrics.Descent
            : y - font.Size * 0.18f;
    }

    /// <summary>
    /// Greedy word wrap: a word that alone exceeds the width still gets its own line, and
    /// DrawWrapped's width check rejects it.
    /// </summary>
    private static List<string> Wrap(string text, SKFont font, float width)
    {
        var lines = new List<string>();
        var line = "";
        // An empty separator array splits on any whitespace, and RemoveEmptyEntries collapses runs
        // of it.
        foreach (var word in text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
        {
            var next = line.Length == 0 ? word : line + " " + word;
            if (font.MeasureText(next) > width && line.Length > 0)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = next;
            }
        }
        if (line.Length > 0)
        {
            lines.Add(line);
        }
        return lines;
    }
}
