/*
 * Wraps an LLM router as a learning model that makes one call to one fixed provider and model,
 * with fallback disabled, and reports token usage only when a single matching, complete,
 * successful usage receipt comes back. Identity joins the provider, the model, the module version
 * ids of three assemblies, the contract identity and a hash of the filtered, sorted settings, so
 * it changes when any of them does. CompleteAsync checks isCurrent from the router's start
 * callback and turns any router failure into a LearningModelException that records whether that
 * start was reached.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.HarnessLearning;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Learning;

/// <summary>The bounded model function that asks the router for exactly one
/// attempt on the exact requested model, with fallback disabled.</summary>
public sealed class HarnessLearningModel(ILlmRouter router, string provider, string model,
    IReadOnlyDictionary<string, object?>? settings = null, Func<bool>? isCurrent = null, bool research = false,
    string? contractIdentity = null) : IHarnessLearningModel
{
    public const string Function = "harness-learning";
    /// <summary>
    /// An ordinal copy taken at construction; each request below gets a fresh copy of it in
    /// ExecutionSettings.
    /// </summary>
    private readonly Dictionary<string, object?>? _settings = settings is null
        ? null : new Dictionary<string, object?>(settings, StringComparer.Ordinal);
    public string Identity { get; } = string.Join('\n',
        provider,
        model,
        typeof(HarnessLearningModel).Assembly.ManifestModule.ModuleVersionId,
        typeof(LlmRouter).Assembly.ManifestModule.ModuleVersionId,
        typeof(AutomaticHarnessLearning).Assembly.ManifestModule.ModuleVersionId,
        contractIdentity,
        HarnessEvidence.Hash(System.Text.Json.JsonSerializer.Serialize(SortedRequestSettings(settings))));

    /// <summary>
    /// Drops keys starting with "__sydetor" except the expected model artifact digest, and sorts
    /// ordinally so the serialized hash in Identity does not depend on dictionary order; null
    /// settings give null.
    /// </summary>
    private static IOrderedEnumerable<KeyValuePair<string, object?>>? SortedRequestSettings(
        IReadOnlyDictionary<string, object?>? settings) =>
        settings?.Where(p => !p.Key.StartsWith("__sydetor", StringComparison.Ordinal)
                || p.Key == "__sydetor_expected_model_artifact_digest")
            .OrderBy(p => p.Key, StringComparer.Ordinal);

    public async Task<LearningModelReply> CompleteAsync(string prompt, CancellationToken ct)
    {
        var receipts = new List<LlmUsageCompletion>();
        // Set by the router's start callback just before it invokes the provider.
        var authorizedStart = 0;
        var authoriseProvider = new LlmProviderExecutionStartCallback(() =>
        {
            // Throwing here happens before the flag is set, so the resulting
            // LearningModelException reports that the provider was not started.
            if (isCurrent is not null && !isCurrent()) throw new OperationCanceledException("The active learning scope changed.");
            Volatile.Write(ref authorizedStart, 1);
        });
        var options = new LlmRouterOptions
        {
            OverrideProvider = provider,
            OverrideModel = model,
            OverrideProvenance = research
                ? LlmOverrideProvenance.AutomatedLearningResearch : LlmOverrideProvenance.VerificationModel,
            DisableFallback = true,
            MaxTokens = 512,
            Temperature = 0f,
            Interactivity = LlmInteractivity.Background,
            StrategyId = "literal-preparation-v1",
            SourceType = research ? "automatic-harness-learning" : "verified-structured-preparation",
            RequestCancellationToken = ct,
            ExecutionSettings = _settings is null ? null : new Dictionary<string, object?>(_settings),
            ProviderExecutionStartCallback = authoriseProvider,
            RequestControl = new LlmRequestControl { MaxPhysicalRequests = 1, CancellationToken = ct, RequireExactModel = true },
            UsageCompletionObserver = receipt => { lock (receipts) receipts.Add(receipt); return Task.CompletedTask; },
        };
        string text;
        // The function name is "harness-learning" for research and "agent-chat" otherwise; the
        // receipt check below expects the same name.
        try { text = await router.GenerateResponseAsync(research ? Function : "agent-chat", prompt, options).ConfigureAwait(false); }
        catch (Exception exception)
        {
            // A recorded start only shows that the provider may have been
            // reached, never that the request succeeded.
            var started = Volatile.Read(ref authorizedStart) == 1;
            throw new LearningModelException(exception.GetType().Name, started, exception);
        }

        LlmUsageCompletion[] completions;
        // The observer adds under the same lock, so this snapshot does not race a late receipt.
        lock (receipts) completions = receipts.ToArray();
        // Usage counts only when exactly one receipt matches the function, provider and model and
        // is complete, successful and non-negative; for example 100 input and 20 output tokens
        // give 120, while two receipts give null.
        var measured = completions.Length == 1 && completions[0].FunctionType == (research ? Function : "agent-chat")
            && completions[0].MeasurementComplete && completions[0].WasSuccessful
            && completions[0].Provider == provider && completions[0].Model == model
            && completions[0].InputTokens >= 0 && completions[0].OutputTokens >= 0;
        // Cost is reported only when measured and above zero; otherwise it is null.
        return new LearningModelReply(text,
            measured ? (long)completions[0].InputTokens + completions[0].OutputTokens : null,
            measured && completions[0].EstimatedCost > 0 ? completions[0].EstimatedCost : null);
    }
}
