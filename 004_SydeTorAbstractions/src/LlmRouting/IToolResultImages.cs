/*
 * A tool result that implements this exposes its images as a read-only list.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional capability for a tool result to carry image attachments.
/// </summary>
public interface IToolResultImages
{
    IReadOnlyList<ImagePart> Images { get; }
}
