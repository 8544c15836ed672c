/*
 * Small execution steps of the router's image and embedding paths: readiness and budget checks
 * before a physical call, the assured-execution scope and the assurance the function demands, the
 * outcome records after it, and the prompts and tool lists the typed-JSON repair and tool-use
 * selection build.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Catalog;
using SydeTor.LlmRouting.Execution;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

public partial class LlmRouter
{
    /// <summary>Throws when the model cannot serve the function or its route is cooling down.</summary>
    private void EnsureModelReadyForExecution(Provider provider, string model, string functionType)
    {
        if (!ModelFamilyCatalog.CanRunFunction(model, functionType))
            throw new InvalidOperationException($"{provider.Name}/{model} cannot run {functionType}.");
        if (!_cooldowns.IsProviderAvailable(provider.Name) || !_cooldowns.IsRouteAvailable(provider.Name, model))
            throw new InvalidOperationException($"{provider.Name}/{model} is cooling down after a recent failure.");
    }

    /// <summary>Runs the work without flowing the caller's execution context into what it starts.</summary>
    private static T ExecuteWithoutExecutionContext<T>(Func<T> work)
    {
        var flow = ExecutionContext.SuppressFlow();
        try
        {
            return work();
        }
        finally
        {
            flow.Undo();
        }
    }

    /// <summary>
    /// Bookkeeping after a result failed. A budget refusal always surfaces; otherwise the built
    /// result is returned when <paramref name="allowPreResult"/> allows it, and the failure is
    /// rethrown when it does not.
    /// </summary>
    private T PostResultFailure<T>(T result, string operation, Exception exception, bool allowPreResult)
    {
        if (exception is MissionBudgetExceededException || !allowPreResult)
            ExceptionDispatchInfo.Capture(exception).Throw();
        _logger.LogWarning(exception, "Recording the outcome of {Operation} failed; the result is returned", operation);
        return result;
    }

    private void RecordSuccess(string provider, string model) => _cooldowns.RecordSuccess(provider, model);

    private void RecordModelAttempt(LlmModelSelection selection, string functionType, string model, CancellationToken cancellationToken)
        => ProviderRoutingMetricsService.RecordAttempt(selection with { Model = model }, functionType);

    /// <summary>
    /// Cools the route, or the whole provider after a rejected credential, when the failure is a
    /// rate limit, a timeout or an authentication failure, and alerts operators when the failure needs
    /// someone to act (a credential or an exhausted quota).
    /// </summary>
    private async Task RecordFailureAsync(
        string functionType,
        LlmCallContext context,
        LlmOverrideProvenance? routeProvenance,
        LlmModelSelection selection,
        string error,
        CancellationToken cancellationToken)
    {
        var category = LlmErrorPolicy.Classify(error);
        if (category is LlmFailureCategory.RateLimit or LlmFailureCategory.AuthInvalid or LlmFailureCategory.Timeout)
            _cooldowns.RecordCooldown(selection.Provider, selection.Model,
                category == LlmFailureCategory.AuthInvalid ? LlmCooldownScope.Provider : LlmCooldownScope.Route,
                TimeSpan.Zero, error, category, out _, out _);
        if (category is LlmFailureCategory.AuthInvalid or LlmFailureCategory.QuotaExhausted)
            await ReportOperationalAlertAsync(functionType, selection, category.ToString(), error, requiresVision: false).ConfigureAwait(false);
    }

    /// <summary>Refuses work that cannot fit the largest context window the catalog lists for the provider.</summary>
    private void ValidateProviderWorkBudget(string providerName, string text, int minimumOutputTokens)
    {
        var windows = _modelCatalogProvider?.Current?.Models
            .Where(entry => string.Equals(entry.Provider, OllamaProviderFamily.CanonicalCatalogName(providerName), StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.MaxContextTokens)
            .Where(window => window is > 0)
            .ToList();
        if (windows is not { Count: > 0 }) return;
        var needed = EstimatePromptTokens(text) + minimumOutputTokens;
        var largest = windows.Max()!.Value;
        if (needed > largest)
            throw new LlmRouteSelectionBlockedException($"The work needs about {needed} tokens, more than the {largest} any {providerName} model takes.");
    }

    private static IEnumerable<string> ExplainSelectionBlockers(string functionType, LlmModelSelection selection, LlmRouterOptions? options)
    {
        foreach (var blocker in selection.Blockers)
            yield return blocker;
        if (selection.Blockers.Count == 0)
            yield return $"No adequate model is available for {functionType}.";
        if (options?.PrivacyClass == LlmPrivacyClass.LocalOnly)
            yield return "The request must stay on this device, so only local models qualify.";
    }

    private void ConfigureProviderExecution(Provider provider, string? apiKey, LlmRouterOptions? options)
        => _logger.LogDebug("Executing on {Provider} ({Transport}, keyed: {Keyed}) for session {SessionId}",
            provider.Name, provider.Transport, !string.IsNullOrEmpty(apiKey), options?.SessionId);

    private static AssuredExecution BeginAssuredExecution(
        string functionType,
        LlmCallContext context,
        LlmAssuranceProfile assurance,
        int attempt,
        LlmModelSelection selection,
        CancellationToken cancellationToken)
        => OperationObservability.Begin(functionType, context, assurance, attempt, selection, cancellationToken);

    /// <summary>
    /// The options with the function's assurance applied: Verified requires current function
    /// evidence, Critical also refuses a weaker fallback. Options that already demand it are
    /// returned as they are.
    /// </summary>
    private static LlmRouterOptions? EnforceAssurance(string functionType, LlmCallContext context, LlmRouterOptions? options)
    {
        var assurance = options?.Assurance ?? FunctionTypeProfiles.GetAssuranceProfile(functionType);
        if (assurance == LlmAssuranceProfile.Standard) return options;
        var needsFallbackBlock = assurance == LlmAssuranceProfile.Critical;
        if (options is { RequireCurrentFunctionEvidence: true } && (!needsFallbackBlock || options.BlockWeakerPolicyFallback)) return options;
        var enforced = CloneRouterOptions(options);
        enforced.RequireCurrentFunctionEvidence = true;
        enforced.BlockWeakerPolicyFallback |= needsFallbackBlock;
        return enforced;
    }

    private static ModelPerformanceObservation FromImageResponse(LlmImageResult result)
        => new(result.Success, result.Duration ?? TimeSpan.Zero, result.ErrorMessage, result.CostUsd);

    private static string BuildTypedJsonRepairPrompt(string prompt, string primaryRaw, string? fallbackRaw, string primaryError, string fallbackError)
    {
        var builder = new StringBuilder()
            .AppendLine("Earlier answers to the request below could not be read as the required JSON.")
            .AppendLine("Answer the request again with only the JSON value: no prose, no code fence.")
            .AppendLine()
            .AppendLine("Request:")
            .AppendLine(prompt)
            .AppendLine()
            .AppendLine("First answer:")
            .AppendLine(primaryRaw)
            .AppendLine($"Why it failed: {primaryError}");
        if (fallbackRaw is not null)
            builder.AppendLine().AppendLine("Second answer:").AppendLine(fallbackRaw).AppendLine($"Why it failed: {fallbackError}");
        return builder.ToString();
    }

    /// <summary>The tools the transcript called successfully: a call whose result came back without an error.</summary>
    private static IReadOnlyList<string> GetSuccessfullyCompletedToolIds(IReadOnlyList<ChatMessage> messages)
    {
        var results = messages.SelectMany(message => message.Parts.OfType<ToolResultPart>())
            .GroupBy(result => result.ToolUseId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.All(result => !result.IsError), StringComparer.Ordinal);
        return messages.SelectMany(message => message.Parts.OfType<ToolUsePart>())
            .Where(call => results.TryGetValue(call.Id, out var succeeded) && succeeded)
            .Select(call => call.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
