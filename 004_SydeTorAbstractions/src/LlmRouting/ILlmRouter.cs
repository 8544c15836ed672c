namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Routes a model call for a function type to a provider and model: the stored preference or an
/// explicit override first, then its fallback. Agents, chat and the app reach models only here.
/// </summary>
public interface ILlmRouter
{
    /// <summary>Routes a plain prompt and returns the reply text.</summary>
    Task<string> GenerateResponseAsync(string functionType, string prompt, LlmRouterOptions? options = null);

    /// <summary>Routes a prompt that must be answered with JSON and deserializes the reply into <typeparamref name="T"/>.</summary>
    Task<T?> GenerateResponseAsync<T>(string functionType, string prompt, LlmRouterOptions? options = null);

    /// <summary>Routes a tool-use conversation to the selected provider's tool-use adapter.</summary>
    Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default);

    Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(string functionType, string text);

    /// <summary>Chooses the provider and model (and fallback) a call for the function type would use.</summary>
    Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions? options = null, bool requiresVision = false);

    /// <summary>The stored route for the function type, or null when none is set.</summary>
    Task<LlmModelSelection?> GetFunctionPreferenceAsync(string functionType);

    /// <summary>Sends a short probe to the provider and model; a failure returns the provider's error text.</summary>
    Task<(bool Success, string? Error)> ValidateModelAsync(string provider, string model);

    Task<LlmCostSummary> GetCostSummaryAsync();

    /// <summary>The context window the route reports, or null when it reports none.</summary>
    Task<int?> GetRouteContextWindowAsync(string provider, string model, CancellationToken ct = default);

    /// <summary>The largest request body in bytes the route accepts, or null when it reports none.</summary>
    Task<int?> GetRouteMaxInputBytesAsync(string provider, string model, CancellationToken ct = default);
}
