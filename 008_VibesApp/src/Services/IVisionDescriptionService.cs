using SydeTor.Chat;

namespace Vibes.App.Services;

/// <summary>
/// Describes an attached image in words, with a model that can see images.
/// </summary>
public interface IVisionDescriptionService
{
    /// <summary>The model's description of the image, following the instructions.</summary>
    Task<string> DescribeAsync(string functionType, ChatImageAttachment image, string instructions, CancellationToken ct = default);
}
