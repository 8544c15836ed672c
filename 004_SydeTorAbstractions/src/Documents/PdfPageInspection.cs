namespace SydeTor.Abstractions.Documents;

public sealed record EvidenceImageFrame(
    int Index,
    int Total,
    byte[] Png,
    string RendererVersion);

/// <summary>
/// Proof that a rendered PDF page raster is blank: its dimensions and content hash.
/// </summary>
public sealed record PdfBlankRasterProof(
    int Width,
    int Height,
    string Sha256);

public sealed record PdfPageInspection(
    string Text,
    PdfBlankRasterProof? BlankRaster = null);
