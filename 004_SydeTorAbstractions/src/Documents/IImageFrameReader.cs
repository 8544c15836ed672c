namespace SydeTor.Abstractions.Documents;

/// <summary>
/// Raster frames are a second OCR source kind beside PDFs. Only a proven
/// Windows codec/MIME pair becomes active at app composition; public names or
/// octets stop at an exact quarantine reason with this interface absent.
/// </summary>
public interface IImageFrameReader
{
    /// <summary>
    /// Decides from the name and optional content type alone, before any bytes are read.
    /// </summary>
    bool CanRead(string fileName, string? contentType = null);

    /// <summary>
    /// The whole file is held in memory; frames are streamed as they are read.
    /// </summary>
    IAsyncEnumerable<EvidenceImageFrame> ReadAsync(byte[] original, CancellationToken ct = default);
}
