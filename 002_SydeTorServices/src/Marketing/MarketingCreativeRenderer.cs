/*
 * Turns validated marketing creatives into 1080-pixel-wide PNG frames, or into one MP4 per video
 * creative, and wraps each result as a hashed, Base64 asset. RenderAsync checks the batch,
 * validates every creative, skips text-only formats and draws one frame per scene. A scene either
 * composes a checked source photo (RenderVisualFrame) or is drawn as text only (RenderFrame, or
 * RenderVerticalTextFrame for 1920-high output). All the layouts place copy through DrawFit and
 * DrawWrapped, which shrink fonts until the text fits and throw when it cannot. RenderMeme is a
 * separate static entry point that uses the same text helpers.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SkiaSharp;
using SydeTor.Agent.Marketing;

namespace SydeTor.Services.Marketing;

/// <summary>Renders approved text deterministically. It never sends campaign content elsewhere.</summary>
public sealed class MarketingCreativeRenderer(string? ffmpegPath = null, IMarketingVideoEncoder? videoEncoder = null) : IMarketingVisualCreativeRenderer
{
  /// <summary>
  /// An injected encoder takes priority, then one built from a non-blank ffmpeg path; with neither,
  /// the field is null and any Video creative fails later rather than at construction.
  /// </summary>
  private readonly IMarketingVideoEncoder? encoder = videoEncoder ?? (!string.IsNullOrWhiteSpace(ffmpegPath)
    ? new FfmpegMarketingVideoEncoder(ffmpegPath) : null);

  /// <summary>
  /// Supplies no visuals, so any scene that names a VisualAssetId fails its lookup and throws.
  /// </summary>
  public Task<MarketingCreativeAsset[]> RenderAsync(
    MarketingCreativeDefinition[] creatives,
    string businessName,
    CancellationToken cancellationToken = default) => RenderAsync(creatives, businessName, [], cancellationToken);

  public Task<MarketingCreativeAsset[]> RenderAsync(
    MarketingCreativeDefinition[] creatives,
    string businessName,
    MarketingVisualContent[] visuals,
    CancellationToken cancellationToken = default)
  {
    // Runs on the thread pool; if the token is already cancelled, the task is cancelled before any
    // validation runs.
    return Task.Run(async () =>
    {
      // Accepts 1 to 12 creatives and a non-blank business name of at most 200 characters.
      if (creatives == null || creatives.Length is <= 0 or > 12 || string.IsNullOrWhiteSpace(businessName)
        || businessName.Length > 200)
        throw new ArgumentException("Choose a business and a small batch of creative work.");
      var result = new List<MarketingCreativeAsset>();
      foreach (var creative in creatives)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // Builds a binding from fixed values plus the creative's own planned date, only so that
        // ValidateCreative can run against each creative.
        var binding = new MarketingGoalBinding("renderer", 1, "renderer", new string('A', 64), 1, creative.PlannedDate,
          null, null);
        MarketingCampaignPolicy.ValidateCreative(creative, binding, creative.SourceIds);
        // Email, Blog and Post creatives are still validated above but produce no assets.
        if (creative.Format is "Email" or "Blog" or "Post") continue;
        // TikTok or Video gives a 1080×1920 frame; everything else gives 1080×1350.
        var height = creative.Channel == "TikTok" || creative.Format == "Video" ? 1920 : 1350;
        // Renders every scene before encoding. TikTok frames pass a null name, so no business name
        // is drawn. SingleOrDefault throws if two visuals share the id, and the null-coalescing
        // throw covers an id with no match.
        var frames = creative.Scenes.Select((scene, index) => scene.VisualAssetId is { } visualId
          ? RenderVisualFrame(scene, creative.Channel == "TikTok" ? null : businessName, height,
            visuals.SingleOrDefault(item => item.Source.Id == visualId)
            ?? throw new ArgumentException($"A scene's observed image is missing."))
          : RenderFrame(scene, creative.Channel == "TikTok" ? null : businessName, height, index,
            creative.Scenes.Length)).ToArray();
        if (creative.Format == "Video")
        {
          // Every frame is already rendered before this check fails.
          if (encoder is null) throw new InvalidOperationException("Video creation needs a video encoder on this computer. Use the Windows app's built-in encoder, or configure one for this host.");
          var video = await encoder.EncodeAsync(frames, 1080, height, 4, cancellationToken).ConfigureAwait(false);
          // Checks the encoded bytes against the expected type, size and duration before the real
          // id and hash exist, so those parts are left empty.
          MarketingMediaValidation.Validate(video,
            new MarketingCreativeAsset(creative.Id, Guid.Empty, "video/mp4", 1080, height,
            frames.Length * 4, "", ""));
          // Records a duration of 4 per scene, e.g. 3 scenes give 12.
          result.Add(Asset(creative.Id, video, "video/mp4", height, frames.Length * 4));
        }
        else foreach (var frame in frames) result.Add(Asset(creative.Id, frame, "image/png", height));
        // Checked after each creative against the running total: more than 60 assets, or an
        // estimated decoded size over 20 MiB. Three 8 MiB assets would already exceed it, even
        // though each one passes Asset's own limit.
        if (result.Count > 60 || result.Sum(asset => asset.Base64.Length * 3L / 4) > 20 * 1024 * 1024)
          throw new InvalidOperationException("The finished media exceeds this campaign's bounded package. Prepare a smaller batch.");
      }
      return result.ToArray();
    }, cancellationToken);
  }

  private static byte[] RenderVisualFrame(MarketingCreativeScene scene, string? businessName, int height,
    MarketingVisualContent visual)
  {
    // Source checks, hash comparison, PNG validation and a minimum size all pass before any
    // decode. ToHexString yields uppercase hex and the comparison is ordinal, so the recorded hash
    // must match exactly.
    MarketingVisualPolicy.ValidateSource(visual.Source, visual.Source.Website, visual.Source.ContextHash);
    if (visual.PngBytes.Length > 4 * 1024 * 1024 || Convert.ToHexString(SHA256.HashData(visual.PngBytes)) != visual.Source.Sha256)
      throw new InvalidDataException("The observed image changed before composition.");
    MarketingMediaValidation.ValidateSourcePng(visual.PngBytes, visual.Source.Width, visual.Source.Height);
    // The shorter side must reach 320 and the longer 640, e.g. 640×320 passes but 600×400 does
    // not.
    if (Math.Min(visual.Source.Width, visual.Source.Height) < 320 || Math.Max(visual.Source.Width, visual.Source.Height) < 640)
      throw new ArgumentException("Choose a larger product photo or screenshot: at least 640 pixels along one side and 320 along the other.");
    using var source = SKBitmap.Decode(visual.PngBytes)
      ?? throw new InvalidDataException("The observed image is unreadable.");
    // Compares the decoded size with the recorded size, so the size that ValidateSourcePng checked
    // is the size that gets drawn.
    if (source.Width != visual.Source.Width || source.Height != visual.Source.Height)
      throw new InvalidDataException("The observed image dimensions changed.");
    var info = new SKImageInfo(1080, height, SKColorType.Rgba8888, SKAlphaType.Premul);
    using var surface = SKSurface.Create(info) ?? throw new InvalidOperationException("The artwork renderer could not start.");
    var canvas = surface.Canvas;
    canvas.Clear(new SKColor(15, 29, 42));
    // A cover scale fills the whole canvas. For an 800×600 source at height 1350 it is max(1.35,
    // 2.25) = 2.25, so a 1800×1350 image is drawn at x = -360. It is blurred, then darkened by the
    // shade rectangle.
    var cover = MathF.Max(1080f / source.Width, (float)height / source.Height);
    using (var backdrop = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(28, 28) })
      canvas.DrawBitmap(source, SKRect.Create((1080 - source.Width * cover) / 2, (height - source.Height * cover) / 2,
        source.Width * cover, source.Height * cover), backdrop);
    using (var shade = new SKPaint { Color = new SKColor(7, 19, 31, 210) })
      canvas.DrawRect(new SKRect(0, 0, 1080, height), shade);
    using var bold = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
    using var normal = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
    using var text = new SKPaint { IsAntialias = true, Color = SKColors.White };
    // Height alone selects the layout, so only the 1920 case uses the vertical measurements.
    var vertical = height == 1920;
    var margin = vertical ? 120f : 72f;
    var width = vertical ? 780f : 920f;
    if (businessName is not null)
    {
      using var small = new SKFont(bold, 29);
      DrawFit(canvas, businessName, margin, vertical ? 220 : 103, width, small, text);
    }
    // In the vertical layout the headline's measured bottom decides where the image box starts. In
    // the other layout the box sits at a fixed y of 350.
    var textTop = DrawWrapped(canvas, scene.Headline, margin, vertical ? 280 : businessName is null ? 105 : 145,
      width, vertical ? 180f : 175f, bold, vertical ? 72f : 66f, 44f, text, vertical);
    var hasSupport = !string.IsNullOrWhiteSpace(scene.SupportingText);
    var imageTop = textTop + 36f;
    // In the vertical layout, 168 pixels are kept below the image for supporting text and 86 for
    // the call to action, so the box ends at 1320 minus what is needed.
    var reserved = (hasSupport ? 168 : 0) + (string.IsNullOrWhiteSpace(scene.CallToAction) ? 0 : 86);
    // At height 1350 the horizontal box spans y 350 to 1000 with supporting text and 350 to 1120
    // without it.
    var imageBox = vertical ? new SKRect(120, imageTop, 900, 1320 - reserved)
      : new SKRect(48, 350, 1032, height - (hasSupport ? 350 : 230));
    // Fits the whole photo inside the box with 12 pixels of padding on each side. The scale may be
    // above 1 and enlarge small photos.
    var fit = Math.Min((imageBox.Width - 24) / source.Width, (imageBox.Height - 24) / source.Height);
    var imageWidth = source.Width * fit;
    var imageHeight = source.Height * fit;
    var imageRect = SKRect.Create(imageBox.MidX - imageWidth / 2,
      vertical ? imageBox.Top + 12 : imageBox.MidY - imageHeight / 2, imageWidth, imageHeight);
    text.Color = new SKColor(241, 244, 247);
    // The text paint is briefly turned off-white to draw a 12-pixel rounded mat behind the photo,
    // then reset to white for the remaining text.
    var frame = imageRect; frame.Inflate(12, 12); canvas.DrawRoundRect(frame, 18, 18, text);
    canvas.DrawBitmap(source, imageRect); text.Color = SKColors.White;
    var y = imageRect.Bottom + 12;
    // Vertical supporting text follows the image; horizontal text sits at a fixed height - 290
    // regardless of the photo.
    if (hasSupport)
      y = DrawWrapped(canvas, scene.SupportingText!, margin, vertical ? y + 28 : height - 290, width,
        vertical ? 140f : 110f, normal, vertical ? 34f : 36f, 24f, text, vertical);
    if (!string.IsNullOrWhiteSpace(scene.CallToAction))
    {
      using var action = new SKFont(bold, 34);
      DrawFit(canvas, scene.CallToAction!, margin, vertical ? y + 66 : height - 135, vertical ? 780 : 936,
        action, text);
    }
    using var image = surface.Snapshot(); using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
    return encoded.ToArray();
  }

  /// <summary>
  /// Rejects any single asset over 8 MiB. The id is the first 16 bytes of SHA-256 over the creative
  /// id bytes followed by the content hash, so identical output for the same creative always gets
  /// the same id.
  /// </summary>
  private static MarketingCreativeAsset Asset(Guid creative, byte[] bytes, string mime, int height, double? duration = null)
  {
    if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("The finished media is too large. Use fewer scenes.");
    var sha = Convert.ToHexString(SHA256.HashData(bytes));
    var id = new Guid(SHA256.HashData([.. creative.ToByteArray(), .. SHA256.HashData(bytes)]).AsSpan(0, 16));
    return new MarketingCreativeAsset(creative, id, mime, 1080, height,
      duration, sha, Convert.ToBase64String(bytes));
  }

  private static byte[] RenderFrame(MarketingCreativeScene scene, string? businessName, int height, int index, int total)
  {
    // Keeps the vertical layout in one place, so callers can pass any height.
    if (height == 1920) return RenderVerticalTextFrame(scene, businessName);
    var info = new SKImageInfo(1080, height, SKColorType.Rgba8888, SKAlphaType.Premul);
    using var surface = SKSurface.Create(info) ?? throw new InvalidOperationException("The image renderer could not start.");
    var canvas = surface.Canvas;
    var dark = new SKColor(22, 36, 48);
    var paper = new SKColor(246, 247, 242);
    var accent = new SKColor(155, 229, 209);
    canvas.Clear(paper);
    using var paint = new SKPaint { IsAntialias = true, Color = dark };
    using var body = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
    using var display = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
    using var small = new SKFont(display, 29);
    using var counter = new SKFont(body, 24);

    if (businessName is not null)
    {
      // The dark pill holds the business name in the paper colour and a two-digit scene number,
      // e.g. index 0 prints "01".
      canvas.DrawRoundRect(new SKRect(72, 70, 1008, 150), 40, 40, paint);
      paint.Color = paper;
      DrawFit(canvas, businessName, 104, 121, 790, small, paint);
      canvas.DrawText($"{index + 1:00}", 920, 121, counter, paint);
    }

    paint.Color = accent;
    // Centred at x 990 with radius 245, the accent circle runs past the 1080-pixel edge, so only
    // part of it shows.
    canvas.DrawCircle(990, height * 0.46f, 245, paint);
    paint.Color = dark;
    canvas.DrawRoundRect(new SKRect(72, height * 0.22f, 188, height * 0.22f + 12), 6, 6, paint);

    // The headline starts at 28% of the height and may use up to 29% of it. The supporting text
    // goes 65 pixels below wherever the headline ends.
    var headlineTop = height * 0.28f;
    var headlineBottom = DrawWrapped(canvas, scene.Headline, 72, headlineTop, 890,
      height * 0.29f, display, 88, 58, paint);
    paint.Color = new SKColor(65, 81, 92);
    DrawWrapped(canvas, scene.SupportingText, 76, headlineBottom + 65, 840, height * 0.16f, body, 38, 28, paint);

    paint.Color = dark;
    // At height 1350 this gives 1100: the divider is drawn at 1060 and the call to action's
    // baseline at 1125, followed by a three-stroke arrow.
    var rule = height - 250;
    canvas.DrawLine(76, rule - 40, 1004, rule - 40, paint);
    if (!string.IsNullOrWhiteSpace(scene.CallToAction))
    {
      using var cta = new SKFont(display, 34);
      DrawFit(canvas, scene.CallToAction!, 76, rule + 25, 850, cta, paint);
      canvas.DrawLine(932, rule + 14, 992, rule + 14, paint);
      canvas.DrawLine(974, rule - 3, 992, rule + 14, paint);
      canvas.DrawLine(974, rule + 31, 992, rule + 14, paint);
    }

    // Draws one 32-pixel bar per scene at a 46-pixel pitch, with the current scene dark. For 3
    // scenes the bars start at x 76, 122 and 168.
    if (total > 1)
    {
      for (var i = 0; i < total; i++)
      {
        paint.Color = i == index ? dark : new SKColor(198, 207, 204);
        canvas.DrawRoundRect(new SKRect(76 + i * 46, height - 100, 108 + i * 46, height - 93), 3, 3, paint);
      }
      paint.Color = dark;
      canvas.DrawText($"{index + 1} / {total}", 918, height - 82, counter, paint);
    }

    using var image = surface.Snapshot();
    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
    return encoded.ToArray();
  }

  private static byte[] RenderVerticalTextFrame(MarketingCreativeScene scene, string? businessName)
  {
    var info = new SKImageInfo(1080, 1920, SKColorType.Rgba8888, SKAlphaType.Premul);
    using var surface = SKSurface.Create(info) ?? throw new InvalidOperationException("The artwork renderer could not start.");
    var canvas = surface.Canvas;
    canvas.Clear(new SKColor(15, 29, 42));
    using var bold = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
    using var normal = SKFontManager.Default.MatchFamily("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
    using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
    if (businessName is not null)
    {
      using var small = new SKFont(bold, 29);
      DrawFit(canvas, businessName, 120, 220, 780, small, paint);
    }
    // The headline starts at 400. Each following block is placed from the measured bottom of the
    // one before, so long copy pushes the call to action down.
    var y = DrawWrapped(canvas, scene.Headline, 120, 400, 780, 310, bold, 88, 44, paint, true);
    if (!string.IsNullOrWhiteSpace(scene.SupportingText))
      y = DrawWrapped(canvas, scene.SupportingText, 120, y + 48, 780, 260, normal, 38, 24, paint, true);
    if (!string.IsNullOrWhiteSpace(scene.CallToAction))
    {
      using var cta = new SKFont(bold, 34);
      DrawFit(canvas, scene.CallToAction!, 120, y + 66, 780, cta, paint);
    }
    using var image = surface.Snapshot();
    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
    return encoded.ToArray();
  }

  /// <summary>
  /// Lines are limited to 65 non-blank characters. Without a photo the canvas is 680 high with two
  /// rounded text boxes; with a photo it is 1080 high.
  /// </summary>
  public static byte[] RenderMeme(string setup, string punchline, byte[]? photo)
  {
    if (new[] { setup, punchline }.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 65))
      throw new ArgumentException("Use two meme lines of at most 65 characters each.");
    const int height = 1080;
    using var surface = SKSurface.Create(new SKImageInfo(1080, photo is null ? 680 : height));
    var canvas = surface.Canvas;
    canvas.Clear(SKColors.White);
    using var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold);
    using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
    if (photo is null)
    {
      paint.Color = new SKColor(232, 234, 237);
      canvas.DrawRoundRect(new SKRect(38, 60, 900, 291), 42, 42, paint);
      paint.Color = SKColors.Black;
      DrawWrapped(canvas, setup, 76, 87, 782, 177, typeface, 65, 34, paint);
      paint.Color = new SKColor(30, 62, 111);
      canvas.DrawRoundRect(new SKRect(150, 360, 1042, 616), 42, 42, paint);
      paint.Color = SKColors.White;
      DrawWrapped(canvas, punchline, 191, 393, 806, 187, typeface, 65, 34, paint);
    }
    else
    {
      // Check every decoded dimension before Skia allocates a full-resolution bitmap — a
      // 25 megapixel template is the largest this bounded endpoint accepts.
      using var codec = SKCodec.Create(new MemoryStream(photo));
      if (codec is null || (long)codec.Info.Width * codec.Info.Height > 25_000_000)
        throw new ArgumentException("Choose a readable meme template up to 25 megapixels.");
      using var source = SKBitmap.Decode(codec) ?? throw new ArgumentException("Could not decode the meme photo.");
      // Fits the photo into a 1080×668 band that starts at y 206, between the setup line above and
      // the punchline at 887.
      var fit = Math.Min(1080f / source.Width, 668f / source.Height);
      var width = source.Width * fit;
      var imageHeight = source.Height * fit;
      canvas.DrawBitmap(source, SKRect.Create((1080 - width) / 2, 206 + (668 - imageHeight) / 2, width, imageHeight));
      DrawWrapped(canvas, setup, 40, 20, 1000, 172, typeface, 65, 34, paint);
      DrawWrapped(canvas, punchline, 40, 887, 1000, 172, typeface, 65, 34, paint);
    }
    using var image = surface.Snapshot();
    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
    return encoded.ToArray();
  }

  /// <summary>
  /// Reduces the caller's font one point at a time, down to 18, so the caller's font object keeps
  /// its reduced size afterward.
  /// </summary>
  private static void DrawFit(SKCanvas canvas, string text, float x, float baseline, float width,
    SKFont font, SKPaint paint)
  {
    while (font.MeasureText(text) > width && font.Size > 18) font.Size -= 1;
    if (font.MeasureText(text) > width) throw new ArgumentException("The business name or call to action is too long for this image.");
    canvas.DrawText(text, x, baseline, font, paint);
  }

  // Keep shrinking until the exact text passed to DrawText fits, then report its measured bottom.
  private static float DrawWrapped(SKCanvas canvas, string? text, float x, float top, float width,
    float maxHeight, SKTypeface face, float size, float minimum, SKPaint paint, bool measuredBottom = false)
  {
    // Blank text draws nothing and returns top, so the next block starts where this one would have
    // started.
    if (string.IsNullOrWhiteSpace(text)) return top;
    using var font = new SKFont(face, size);
    List<string> lines;
    for (;;)
    {
      // Wraps again at every size, since a smaller font can fit more words on each line. A single
      // word wider than the width fails the per-line check.
      lines = Wrap(text!, font, width);
      if (lines.Count * font.Size * 1.18f <= maxHeight && lines.All(line => font.MeasureText(line) <= width)) break;
      // Shrinking is checked before the 2-point step, so with size 59 and minimum 58 the loop
      // tries 57 before it throws.
      if (font.Size <= minimum) throw new ArgumentException("The creative copy does not fit. Shorten the headline or supporting sentence.");
      font.Size -= 2;
    }
    var baseline = top + font.Size;
    foreach (var line in lines)
    {
      canvas.DrawText(line, x, baseline, font, paint);
      baseline += font.Size * 1.18f;
    }
    // Equals the last baseline plus one font size. For top 100, size 50 and two lines, the
    // baselines are 150 and 209, and 268 - 9 gives 259.
    if (!measuredBottom) return baseline - font.Size * .18f;
    // The vertical layouts use the font's real descent below the last baseline, which is tighter
    // than a full font size.
    var last = baseline - font.Size * 1.18f; var metrics = font.Metrics;
    return last + metrics.Descent;
  }

  private static List<string> Wrap(string text, SKFont font, float width)
  {
    var result = new List<string>();
    var current = "";
    // Splits on any whitespace and drops empty entries. Lines fill greedily, and a word that
    // overflows an empty line is still kept on a line of its own.
    foreach (var word in text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
    {
      var candidate = current.Length == 0 ? word : current + " " + word;
      if (font.MeasureText(candidate) > width && current.Length > 0)
      {
        result.Add(current);
        current = word;
      }
      else current = candidate;
    }
    if (current.Length > 0) result.Add(current);
    return result;
  }
}
