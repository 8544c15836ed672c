/*
 * Extracts page text from PDF bytes by page number, with an optional password; the inspector
 * interface extends it with a structured inspection of the same page.
 */
namespace SydeTor.Abstractions.Documents;

public interface IPdfPageOcr
{
    string Version { get; }

    Task<string> ReadAsync(byte[] pdf, int pageNumber, string? password = null, CancellationToken ct = default);
}

public interface IPdfPageInspector : IPdfPageOcr
{
    Task<PdfPageInspection> InspectAsync(
        byte[] pdf,
        int pageNumber,
        string? password = null,
        CancellationToken ct = default);
}
