using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Runs an AI-model service through the host's model router: its config may pin a <c>provider</c>
/// and <c>model</c> and give a <c>system</c> instruction; the call's <c>input</c> (or <c>prompt</c>)
/// argument is the text to answer, and any other arguments follow it as JSON.
/// </summary>
public sealed class LlmServiceAdapter(ILlmRouter? router = null) : IServiceKindAdapter
{
    /// <summary>The routing function type service calls are made under.</summary>
    public const string FunctionType = "service-llm";

    public ServiceKind Kind => ServiceKind.Llm;

    public async Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        if (router is null) return ServiceCallResult.Fail("No AI model router is configured in this host.");
        var config = service.Config;
        var input = args.FirstOrDefault(a => a.Key.Equals("input", StringComparison.OrdinalIgnoreCase) || a.Key.Equals("prompt", StringComparison.OrdinalIgnoreCase));
        var rest = args.Where(a => a.Key != input.Key).ToDictionary(a => a.Key, a => a.Value);
        var parts = new List<string>();
        if (config.GetValueOrDefault("system") is { Length: > 0 } system) parts.Add(system);
        if (input.Value is not null) parts.Add(input.Value.ToString() ?? string.Empty);
        if (rest.Count > 0) parts.Add(JsonSerializer.Serialize(rest));
        if (parts.Count == 0) return ServiceCallResult.Fail("Give the text for the model in 'input'.");

        var text = await router.GenerateResponseAsync(FunctionType, string.Join("\n\n", parts), new LlmRouterOptions
        {
            SourceType = "service",
            SourceId = service.Name,
            OverrideProvider = config.GetValueOrDefault("provider"),
            OverrideModel = config.GetValueOrDefault("model"),
            RequestCancellationToken = ct,
        }).ConfigureAwait(false);
        return ServiceCallResult.Success(text);
    }
}
