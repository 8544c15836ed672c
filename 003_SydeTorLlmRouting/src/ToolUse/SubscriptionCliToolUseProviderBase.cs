/*
 * Tool-use adapter of a subscription CLI provider. The CLI runs its own agent and hands no tool
 * calls back, so only a tool-free text request that InertTextProtocol admits (fresh user text, an
 * output limit, an exact route without fallback) is run: its system prompt and user text become
 * one prompt for the provider, and the answer comes back as the turn's text. Any other request,
 * and any failed run, is reported on the response.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Infrastructure;

namespace SydeTor.LlmRouting.ToolUse;

public abstract class SubscriptionCliToolUseProviderBase : IToolUseProvider
{
    private readonly SubscriptionCliLlmProviderBase _provider;
    private readonly ILogger _logger;

    protected SubscriptionCliToolUseProviderBase(SubscriptionCliLlmProviderBase provider, ILogger logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public abstract string ProviderName { get; }

    /// <summary>The model a request that names none runs on.</summary>
    protected abstract string DefaultModel { get; }

    public async Task<ChatToolUseResponse> ChatAsync(ChatToolUseRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var model = string.IsNullOrWhiteSpace(request.Model) ? DefaultModel : request.Model;
        try
        {
            InertTextProtocol.ValidateCloudRequest(request, ProviderName);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            return Error(model, ex.Message);
        }

        var prompt = string.Join("\n\n", new[] { request.SystemPrompt }
            .Concat(request.Messages.Select(message => string.Concat(message.Parts.OfType<TextPart>().Select(part => part.Text))))
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        var response = await _provider.GenerateResponseAsync(prompt, model).WaitAsync(ct).ConfigureAwait(false);
        if (!response.Success)
        {
            _logger.LogWarning("{Provider} text turn failed: {Error}", ProviderName, response.ErrorMessage);
            return Error(model, response.ErrorMessage ?? "The tool did not answer.");
        }

        return new ChatToolUseResponse
        {
            Provider = ProviderName,
            Model = model,
            Text = response.Content,
            OrderedParts = [new TextPart(response.Content)],
            StopReason = ChatStopReason.EndTurn,
            Usage = response.UsageMeasurementComplete ? new ChatUsage(response.InputTokens, response.OutputTokens) : null
        };
    }

    /// <summary>Yields no progress events; the caller reads the result of the finished turn from ChatAsync.</summary>
    public async IAsyncEnumerable<ToolUseStreamEvent> StreamAsync(
        ChatToolUseRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await ChatAsync(request, ct).ConfigureAwait(false);
        yield break;
    }

    private ChatToolUseResponse Error(string model, string error) => new()
    {
        Success = false,
        Error = error,
        Provider = ProviderName,
        Model = model,
        StopReason = ChatStopReason.Error
    };
}
