/*
 * Runs the one physical image call of a routed image request. The selected provider must be a
 * native image generator; the router's pre-dispatch check (its pre-reserved budget claim) runs
 * immediately before the provider is called. The image comes back as a data URI, refused when it
 * is larger than the request allows, and the provider's reported cost is kept as the call's cost.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public sealed class RoutedImageGenerationService(
    ILlmProviderRegistry providers,
    Func<LlmModelSelection, LlmImageGenerationRequest, Task>? beforeDispatch = null)
{
    public async Task<LlmImageResult> GenerateImageAsync(LlmImageGenerationRequest request, LlmModelSelection selection)
    {
        request.Validate();
        if (providers.GetProvider(selection.Provider) is not ILlmImageGenerationProvider generator)
            return new LlmImageResult
            {
                Success = false,
                Provider = selection.Provider,
                Model = selection.Model,
                ErrorMessage = $"{selection.Provider} cannot generate images."
            };

        if (beforeDispatch is not null)
            await beforeDispatch(selection, request).ConfigureAwait(false);
        var settings = selection.ExecutionSettings is null ? null : new Dictionary<string, object>(selection.ExecutionSettings);
        var response = await generator.GenerateImageAsync(request, selection.Model, settings).ConfigureAwait(false);
        var usage = response.Usage;
        if (!usage.Success)
            return new LlmImageResult { Success = false, Provider = selection.Provider, Model = selection.Model, ErrorMessage = usage.ErrorMessage ?? "The image provider reported a failure." };
        if (response.Image.Bytes.Length > request.MaximumImageBytes)
            return new LlmImageResult { Success = false, Provider = selection.Provider, Model = selection.Model, ErrorMessage = $"The image of {response.Image.Bytes.Length} bytes exceeds the {request.MaximumImageBytes} bytes allowed." };

        return new LlmImageResult
        {
            Success = true,
            Provider = selection.Provider,
            Model = selection.Model,
            ImageUri = response.Image.Bytes.Length == 0 ? null : $"data:{response.Image.MimeType};base64,{Convert.ToBase64String(response.Image.Bytes)}",
            CostUsd = usage.ActualCost,
            Duration = usage.ResponseTimeMs > 0 ? TimeSpan.FromMilliseconds(usage.ResponseTimeMs) : null
        };
    }
}
