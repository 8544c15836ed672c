using SydeTor.Abstractions.LlmRouting;
using SydeTor.Chat;

namespace Vibes.App.Services;

/// <summary>
/// Describes images through the app's <see cref="ILlmRouter"/>: the router picks a vision-capable
/// model for the function type, and that model's provider answers the instructions over the image.
/// </summary>
public sealed class RouterVisionDescriptionService : IVisionDescriptionService
{
    private readonly ILlmRouter _router;
    private readonly ILlmProviderRegistry _registry;

    public RouterVisionDescriptionService(ILlmRouter router, ILlmProviderRegistry registry)
    {
        _router = router;
        _registry = registry;
    }

    public async Task<string> DescribeAsync(string functionType, ChatImageAttachment image, string instructions, CancellationToken ct = default)
    {
        var selection = await _router.SelectOptimalModelAsync(functionType, instructions, requiresVision: true).ConfigureAwait(false);
        var provider = _registry.GetProvider(selection.Provider)
            ?? throw new InvalidOperationException($"No model provider named {selection.Provider} is set up.");
        var response = await provider.GenerateVisionResponseAsync(instructions, image.Base64Data, selection.Model).ConfigureAwait(false);
        if (!response.Success)
            throw new InvalidOperationException(response.ErrorMessage ?? "The model could not describe the image.");
        return response.Content.Trim();
    }
}
