/*
 * Checks uploaded media bytes by parsing them in memory. PNGs go through a chunk walk, a CRC check
 * and full zlib decompression, and MP4s through a nested ISO-BMFF box walk down to the single
 * video track. The public entry points only bound sizes and pick a path, then call the private
 * parsers. Each catches the parsers' low-level exceptions and rethrows them as one
 * ArgumentException with a caller-facing message. Validate chooses from the MIME type and artwork
 * kind: an external-artwork PNG gets the policy's bounds, while any other PNG must be one of two
 * fixed sizes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace SydeTor.Agent.Marketing;

public sealed class MarketingResearchUnavailableException(string message) : InvalidOperationException(message);

/// <summary>Opens bounded PNG drafts and ISO-BMFF MP4s without external binaries.</summary>
public static class MarketingMediaValidation
{
    /// <summary>Observed source PNG; integrity and exact pixel dimensions are required.</summary>
    public static void ValidateSourcePng(byte[] data, int width, int height)
    {
        try
        {
            // Bounds are checked before parsing, so oversized input is refused without being
            // inflated. The area limit is computed in long, so 8192 × 8192 cannot overflow int.
            if (data.Length > 4 * 1024 * 1024 || width is < 32 or > 8192 || height is < 32 or > 8192
                || (long)width * height > 16_000_000) throw new InvalidDataException();
            // Passing source as true lifts the fixed-size rule in Png, so only the declared width
            // and height must match.
            Png(data, width, height, true);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or OverflowException or ArgumentOutOfRangeException)
        {
            throw new ArgumentException("The observed source image is incomplete or its bounded dimensions do not match.");
        }
    }
    /// <summary>Imported artwork must be an ordinary, complete and exactly sized PNG of at most 8 MiB.</summary>
    public static void ValidateArtworkPng(byte[] data, int width, int height)
    {
        try
        {
            if (data.Length > 8 * 1024 * 1024 || !MarketingFinishedArtworkPolicy.Dimensions(width, height))
                throw new InvalidDataException();
            Png(data, width, height, true);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or OverflowException or ArgumentOutOfRangeException)
        {
            throw new ArgumentException("The finished artwork is not a complete bounded PNG with its declared dimensions.");
        }
    }

    public static void Validate(byte[] data, MarketingCreativeAsset asset)
    {
        try
        {
            // External artwork takes the looser policy bounds, and the method returns here so the
            // fixed-size PNG check below never sees it.
            if (asset.MimeType == "image/png" && asset.ArtworkKind == MarketingFinishedArtworkPolicy.Kind)
            {
                ValidateArtworkPng(data, asset.Width, asset.Height);
                return;
            }
            // Any other artwork kind, or an artwork kind on a non-PNG, is rejected rather than
            // treated as ordinary media.
            if (asset.ArtworkKind is not null) throw new InvalidDataException();
            if (asset.MimeType == "image/png") Png(data, asset.Width, asset.Height);
            else if (asset.MimeType == "video/mp4") Mp4(data, asset);
            else throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or OverflowException or ArgumentOutOfRangeException)
        { throw new ArgumentException("The media file is incomplete or its dimensions and duration do not match. Render it again."); }
    }


    private static void Png(byte[] data, int width, int height, bool source = false)
    {
        // 45 bytes is the smallest frame that fits: 8 signature bytes, a 25-byte IHDR chunk and a
        // 12-byte IEND chunk. Without source, only 1080×1350 or 1080×1920 pass.
        if (data.Length < 45 || !data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !source
            && ((width, height) is not ((1080, 1350) or (1080, 1920)))) throw new InvalidDataException();
        using var stream = new MemoryStream();
        int offset = 8, chunks = 0, channels = 0;
        bool end = false;
        while (offset < data.Length)
        {
            // Each chunk is a 4-byte length, a 4-byte type, the body and a 4-byte CRC, hence the
            // 12-byte overhead. The 2000-chunk cap bounds the loop.
            if (++chunks > 2000 || data.Length - offset < 12) throw new InvalidDataException();
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
            if (length < 0 || length > data.Length - offset - 12) throw new InvalidDataException();
            var type = data.AsSpan(offset + 4, 4); var body = data.AsSpan(offset + 8, length);
            // Animation chunks are refused, so only a single still image passes.
            if (type.SequenceEqual("acTL"u8) || type.SequenceEqual("fcTL"u8) || type.SequenceEqual("fdAT"u8)) throw new InvalidDataException();
            // This is a bitwise CRC-32 over the type and body with the reflected polynomial,
            // compared after the final inversion.
            uint crc = uint.MaxValue; foreach (var b in data.AsSpan(offset + 4, length + 4))
            { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xEDB88320); }
            if (~crc != BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + length + 8, 4))) throw new InvalidDataException();
            if (chunks == 1)
            {
                // The first chunk must be IHDR with 8-bit depth, colour type 2 or 6, and zero
                // compression, filter and interlace bytes. Its width and height must equal the
                // declared ones.
                if (!type.SequenceEqual("IHDR"u8) || length != 13 || body[8] != 8 || body[9] is not (2 or 6) ||
                    body[10] != 0 || body[11] != 0 || body[12] != 0 || BinaryPrimitives.ReadInt32BigEndian(body[..4]) != width ||
                    BinaryPrimitives.ReadInt32BigEndian(body.Slice(4, 4)) != height) throw new InvalidDataException();
                // Colour type 6 carries alpha, giving 4 bytes per pixel; type 2 gives 3.
                channels = body[9] == 6 ? 4 : 3;
            }
            else if (type.SequenceEqual("IHDR"u8)) throw new InvalidDataException();
            // IDAT bodies are concatenated in order because together they form one zlib stream.
            if (type.SequenceEqual("IDAT"u8)) stream.Write(body);
            offset += length + 12;
            if (type.SequenceEqual("IEND"u8))
            {
                // IEND must be empty and must end the file exactly, so any trailing bytes fail.
                if (length != 0 || offset != data.Length) throw new InvalidDataException();
                end = true; break;
            }
        }
        if (!end || stream.Length == 0 || channels == 0) throw new InvalidDataException();
        stream.Position = 0; using var z = new ZLibStream(stream, CompressionMode.Decompress);
        // Each scanline is one filter byte plus width × channels bytes. For a 1080-wide RGBA image
        // that is 1 + 4320 bytes, or 5,833,350 bytes over 1350 rows. Overflow throws
        // OverflowException, which the callers translate.
        var expected = checked(width * channels);
        var row = new byte[expected];
        for (int i = 0; i < height; i++)
        {
            // -1 means the stream ended early, and PNG defines filter types 0 to 4 only. A short
            // row makes ReadExactly throw EndOfStreamException.
            int filter = z.ReadByte();
            if (filter is < 0 or > 4) throw new InvalidDataException();
            z.ReadExactly(row);
        }
        // Any decompressed data beyond the declared rows fails, so the pixel data must match the
        // declared size exactly.
        if (z.ReadByte() != -1) throw new InvalidDataException();
    }

    private readonly record struct Box(string Kind, ReadOnlyMemory<byte> Payload);
    /// <summary>
    /// Splits a buffer into sibling boxes, each an 8-byte size-and-type header followed by a
    /// payload. Sizes 0 and 1 are refused by the minimum-size check.
    /// </summary>
    private static List<Box> Boxes(ReadOnlyMemory<byte> bytes)
    {
        var result = new List<Box>(); int offset = 0;
        while (offset < bytes.Length)
        {
            if (bytes.Length - offset < 8 || result.Count >= 2000) throw new InvalidDataException();
            var span = bytes.Span; uint size = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
            if (size <  8 || size > bytes.Length - offset) throw new InvalidDataException();
            var kind = Encoding.ASCII.GetString(bytes.Span.Slice(offset + 4, 4));
            result.Add(new(kind, bytes.Slice(offset + 8, (int)size - 8))); offset += (int)size;
        }
        return result;
    }

    /// <summary>
    /// Exactly one box of the kind must exist; none or a duplicate fails.
    /// </summary>
    private static ReadOnlyMemory<byte> One(IEnumerable<Box> boxes, string kind)
    { var values = boxes.Where(x => x.Kind == kind).ToArray(); return values.Length == 1 ? values[0].Payload : throw new InvalidDataException(); }
    private static void Mp4(byte[] data, MarketingCreativeAsset asset)
    {
        var boxes = Boxes(data);
        var ftyp = One(boxes, "ftyp");
        // A top-level mdat with more than 32 payload bytes must be present.
        if (ftyp.Length < 8 || !boxes.Any(x => x.Kind == "mdat" && x.Payload.Length > 32)) throw new InvalidDataException();
        var moov = Boxes(One(boxes, "moov")); bool video = false;
        foreach (var track in moov.Where(x => x.Kind == "trak"))
        {
            var mdia = Boxes(One(Boxes(track.Payload), "mdia"));
            var hdlr = One(mdia, "hdlr");
            if (hdlr.Length < 12) throw new InvalidDataException();
            // hdlr holds version and flags, then a predefined field, so the handler type sits at
            // offset 8. Non-video tracks are skipped.
            var span = hdlr.Span; if (!span.Slice(8, 4).SequenceEqual("vide"u8)) continue;
            if (video) throw new InvalidDataException(); video = true;
            // mdhd version 0 uses 32-bit times, putting timescale at offset 12 and duration at 16.
            // Version 1 moves them to 20 and 24.
            var mdhd = One(mdia, "mdhd"); var t = mdhd.Span; if (t.Length < 24 || t[0] > 1 || t[0] == 1 && t.Length < 36) throw new InvalidDataException();
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(t.Slice(t[0] == 0 ? 12 : 20, 4));
            ulong length = t[0] == 0 ? BinaryPrimitives.ReadUInt32BigEndian(t.Slice(16, 4)) : BinaryPrimitives.ReadUInt64BigEndian(t.Slice(24, 8));
            // Duration is length over timescale, e.g. 450000 / 30000 = 15 s, and must be within
            // 0.15 s of the declared value. A null declared duration becomes -1, which always
            // fails.
            if (timescale == 0 || Math.Abs(length / (double)timescale - (asset.DurationSeconds ?? -1)) > 0.15)
                throw new InvalidDataException();
            var stsd = One(Boxes(One(Boxes(One(mdia, "minf")), "stbl")), "stsd");
            // After version and flags, the entry count must be exactly 1.
            if (stsd.Length < 8 || BinaryPrimitives.ReadUInt32BigEndian(stsd.Span.Slice(4, 4)) != 1) throw new InvalidDataException();
            // Only an avc1 sample entry is accepted. Its width and height sit at payload offsets
            // 24 and 26, and its child boxes start after 78 bytes.
            var sample = One(Boxes(stsd.Slice(8)), "avc1"); var s = sample.Span;
            if (sample.Length < 78 || BinaryPrimitives.ReadUInt16BigEndian(s.Slice(24, 2)) != asset.Width ||
                BinaryPrimitives.ReadUInt16BigEndian(sample.Span.Slice(26, 2)) != asset.Height) throw new InvalidDataException();
            // An avcC child of at least 7 bytes must follow.
            var config = One(Boxes(sample.Slice(78)), "avcC"); if (config.Length < 7) throw new InvalidDataException();
        }
        // A file with no video track fails.
        if (!video) throw new InvalidDataException();
    }
}
