/*
 * Checks the structure of a PNG byte array and wraps it as an LlmGeneratedImage with its width,
 * height and a lowercase hex SHA-256. InspectPng walks the chunks after the signature and checks
 * each chunk's CRC through Crc. It requires IHDR as the first chunk, at least one non-empty IDAT,
 * and an IEND that ends exactly at the end of the array.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Inspects the app-server's original PNG bytes without decoding pixels in the model process.</summary>
public static class NativeRasterImagePolicy
{
    public static LlmGeneratedImage InspectPng(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > 12 * 1024 * 1024)
            throw new InvalidDataException("PNG exceeds the native raster byte limit.");
        ReadOnlySpan<byte> span = bytes;
        // 57 bytes is the 8-byte signature plus a 25-byte IHDR chunk plus two 12-byte empty
        // chunks.
        if (span.Length < 57 || !span[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new InvalidDataException("Image output is not a supported complete PNG raster.");
        var offset = 8; int width = 0, height = 0; bool data = false, end = false;
        while (offset + 12 <= span.Length)
        {
            var len = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
            // The long arithmetic keeps a huge declared length from overflowing the bounds check;
            // the 12 covers the length, type and CRC fields.
            if (len > int.MaxValue || offset + 12L + len > span.Length) throw new InvalidDataException("Truncated PNG.");
            var type = span.Slice(offset + 4, 4); var chunkLen = (int)len;
            // The CRC covers the type and data bytes and is stored right after the data.
            if (Crc(span.Slice(offset + 4, chunkLen + 4)) != BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 8 + chunkLen, 4)))
                throw new InvalidDataException("PNG chunk checksum is invalid.");
            if (offset == 8)
            {
                if (!type.SequenceEqual("IHDR"u8) || chunkLen != 13) throw new InvalidDataException("PNG lacks IHDR.");
                width = BinaryPrimitives.ReadInt32BigEndian(span.Slice(offset + 8, 4));
                height = BinaryPrimitives.ReadInt32BigEndian(span.Slice(offset + 12, 4));
                // The pixel cap also rejects images within the per-side limit, such as
                // 16384×16384, which is 268,435,456 pixels.
                if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || (long)width * height > 64_000_000)
                    throw new InvalidDataException("PNG dimensions exceed the native raster limit.");
            }
            if (type.SequenceEqual("IDAT"u8) && chunkLen > 0) data = true;
            offset += chunkLen + 12;
            if (type.SequenceEqual("IEND"u8))
            {
                // IEND must be empty and last, so any trailing bytes are refused.
                if (chunkLen != 0 || offset != span.Length) throw new InvalidDataException("Invalid PNG end.");
                end = true; break;
            }
        }
        if (!data || !end) throw new InvalidDataException("PNG output is incomplete.");
        return new LlmGeneratedImage(bytes, "image/png", width, height,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    static uint Crc(ReadOnlySpan<byte> data)
    {
        uint c = uint.MaxValue;
        // This is the reflected CRC-32 with polynomial 0xEDB88320, computed bit by bit without a
        // table.
        foreach (var b in data) { c ^= b; for (var i = 0; i < 8; i++) c = (c >> 1) ^ ((c & 1) == 1 ? 0xEDB8_8320U : 0U); }
        return ~c;
    }
}
