/*
 * Provider packs: one reviewed description per provider of how it is reached (a direct API, a
 * subscription command-line tool or OpenRouter), its tier defaults, and per-model facts such as
 * prices, cache multipliers and context size; a subscription tool's pack gives its command, built-in
 * models and the arguments of a one-shot run. ProviderPackCatalog holds the packs this build ships
 * and answers lookups by provider name without regard to case. ContentSha256 identifies a pack's
 * exact content, so admission evidence recorded against one pack is refused for another.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.LlmRouting.ProviderPacks;

public sealed record ProviderPackDocument
{
    public required string PackId { get; init; }
    public required string ProviderName { get; init; }
    /// <summary>The wire dialect the provider speaks, e.g. "openai-chat".</summary>
    public string ExecutionDialect { get; init; } = "";
    /// <summary>The prefix qualified model ids carry, as in "prefix:model".</summary>
    public string ModelPrefix { get; init; } = "";
    public ProviderModelDefaults ModelDefaults { get; init; } = new();
    public DirectApiProviderPack? DirectApi { get; init; }
    public SubscriptionCliProviderPack? SubscriptionCli { get; init; }
    public OpenRouterProviderPack? OpenRouter { get; init; }
    /// <summary>Reasoning efforts per model id or model-id prefix.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ModelReasoningEfforts { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Relative load one subscription call puts on the provider's quota; 1 when unset.</summary>
    public decimal SubscriptionCapacityWeight { get; init; } = 1m;

    /// <summary>Lower-case hex SHA-256 of the pack's JSON form.</summary>
    [JsonIgnore]
    public string ContentSha256 => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this with { }))).ToLowerInvariant();
}

/// <summary>The reviewed default model for each tier; null where the provider has none.</summary>
public sealed record ProviderModelDefaults
{
    public string? Frontier { get; init; }
    public string? Balanced { get; init; }
    public string? Economy { get; init; }
    public string? Embedding { get; init; }
}

public sealed record DirectApiProviderPack
{
    public required string BaseUrl { get; init; }
    public required string DefaultModel { get; init; }
    public IReadOnlyList<string> DefaultModels { get; init; } = [];
    public IReadOnlyList<string> PreferredModels { get; init; } = [];
    public IReadOnlyList<string> CatalogModelPrefixes { get; init; } = [];
    public IReadOnlyList<string> VisionModelPatterns { get; init; } = [];
    public IReadOnlyList<string> ModelScoutCandidates { get; init; } = [];
    public IReadOnlyList<string> AutomaticMeteredCandidates { get; init; } = [];
    /// <summary>True when the listed prices are what a call is billed, so they may bound its cost.</summary>
    public bool ListedPricesBoundCost { get; init; }
    public IReadOnlyDictionary<string, ProviderModelFacts> ModelFacts { get; init; } = new Dictionary<string, ProviderModelFacts>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Other names of a model, mapped to the model id whose facts price it.</summary>
    public IReadOnlyDictionary<string, string> PricingAliases { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public decimal? DefaultCacheReadMultiplier { get; init; }
    public decimal? DefaultCacheCreationMultiplier { get; init; }
    public decimal? DefaultLongCacheCreationMultiplier { get; init; }
}

public sealed record ProviderModelFacts
{
    public decimal? InputCostPer1K { get; init; }
    public decimal? OutputCostPer1K { get; init; }
    public bool? SupportsChat { get; init; }
    public bool? SupportsVision { get; init; }
    public int? MaxContextTokens { get; init; }
    public decimal? CacheReadMultiplier { get; init; }
    public decimal? CacheCreationMultiplier { get; init; }
    public decimal? LongCacheCreationMultiplier { get; init; }
    public IReadOnlyList<ProviderContextPriceTier>? ContextPricingTiers { get; init; }
    public ProviderOffPeakPricing? OffPeakSchedule { get; init; }
}

public sealed record SubscriptionCliProviderPack
{
    public required string Command { get; init; }
    public IReadOnlyList<string> BuiltInModels { get; init; } = [];
    /// <summary>Arguments of a one-shot inference run, before the model argument.</summary>
    public IReadOnlyList<string> InferenceArguments { get; init; } = [];
    /// <summary>The flag that precedes the model id; null when the tool takes none.</summary>
    public string? ModelArgument { get; init; }
    public IReadOnlyList<string> LoginStatusArguments { get; init; } = [];
    public IReadOnlyList<string> HelpArguments { get; init; } = [];
    public IReadOnlyList<string> FileAuthenticationArguments { get; init; } = [];
    /// <summary>Text in the login-status output that shows a signed-in session.</summary>
    public IReadOnlyList<string> AuthenticatedStatusMarkers { get; init; } = [];
    public IReadOnlyList<string> ReasoningEfforts { get; init; } = [];
    public SubscriptionCliControlledLaunchPack? ControlledLaunch { get; init; }
}

public sealed record OpenRouterProviderPack
{
    public required string BaseUrl { get; init; }
    public IReadOnlyList<string> DefaultModels { get; init; } = [];
}

public static class ProviderPackCatalog
{
    private static readonly IReadOnlyDictionary<string, ProviderPackDocument> Packs =
        new[]
        {
            new ProviderPackDocument
            {
                PackId = "venice-direct-v1",
                ProviderName = "Venice",
                ExecutionDialect = "openai-chat",
                ModelPrefix = "venice",
                ModelDefaults = new ProviderModelDefaults { Balanced = "zai-org-glm-5-2" },
                DirectApi = new DirectApiProviderPack
                {
                    BaseUrl = "https://api.venice.ai/api/v1",
                    DefaultModel = "zai-org-glm-5-2",
                    DefaultModels = ["zai-org-glm-5-2", "venice-uncensored-1-2"],
                    PreferredModels = ["zai-org-glm-5-2"]
                }
            },
            new ProviderPackDocument
            {
                PackId = "grok-cli-v1",
                ProviderName = "GrokCli",
                ExecutionDialect = "subscription-cli",
                ModelPrefix = "grok-cli",
                SubscriptionCli = new SubscriptionCliProviderPack
                {
                    Command = "grok",
                    BuiltInModels = ["grok-cli:default"],
                    InferenceArguments = ["--prompt-file", "{promptPath}", "--output-format", "json"],
                    ModelArgument = "--model"
                }
            },
            new ProviderPackDocument
            {
                PackId = "gemini-cli-v1",
                ProviderName = "GeminiCli",
                ExecutionDialect = "subscription-cli",
                ModelPrefix = "gemini-cli",
                SubscriptionCli = new SubscriptionCliProviderPack
                {
                    Command = "gemini",
                    BuiltInModels = ["gemini-cli:default", "gemini-cli:gemini-2.5-pro", "gemini-cli:gemini-2.5-flash"],
                    InferenceArguments = ["--output-format", "json"],
                    ModelArgument = "--model"
                }
            },
            new ProviderPackDocument
            {
                PackId = "claude-code-v1",
                ProviderName = "ClaudeCode",
                ExecutionDialect = "subscription-cli",
                ModelPrefix = "claude-code",
                SubscriptionCli = new SubscriptionCliProviderPack
                {
                    Command = "claude",
                    BuiltInModels = ["claude-code:default"],
                    InferenceArguments = ["-p", "--input-format", "text", "--output-format", "text"],
                    ModelArgument = "--model"
                }
            },
            new ProviderPackDocument
            {
                PackId = "codex-cli-v1",
                ProviderName = "CodexCli",
                ExecutionDialect = "subscription-cli",
                ModelPrefix = "codex-cli",
                SubscriptionCli = new SubscriptionCliProviderPack
                {
                    Command = "codex",
                    BuiltInModels = ["codex-cli:default"],
                    InferenceArguments = ["-c", "approval_policy='never'", "exec", "--cd", "{workingDirectory}", "--skip-git-repo-check",
                        "--sandbox", "read-only", "--json", "--output-last-message", "{outputPath}", "-"],
                    ModelArgument = "--model"
                }
            }
        }.ToDictionary(pack => pack.ProviderName, StringComparer.OrdinalIgnoreCase);

    public static bool TryGet(string providerName, [NotNullWhen(true)] out ProviderPackDocument? pack)
    {
        pack = null;
        return !string.IsNullOrWhiteSpace(providerName) && Packs.TryGetValue(providerName.Trim(), out pack);
    }

    public static ProviderPackDocument GetRequired(string providerName)
        => TryGet(providerName, out var pack)
            ? pack
            : throw new InvalidOperationException($"No provider pack is shipped for '{providerName}'.");

    public static IEnumerable<ProviderPackDocument> GetDirectApiPacks() => Packs.Values.Where(pack => pack.DirectApi is not null);

    /// <summary>The facts of a model in the provider's direct-API pack, directly or through a pricing alias.</summary>
    public static bool TryGetModelFacts(string providerName, string model, [NotNullWhen(true)] out ProviderModelFacts? facts)
    {
        facts = null;
        if (!TryGet(providerName, out var pack) || pack.DirectApi is not { } direct || string.IsNullOrWhiteSpace(model))
            return false;
        return direct.ModelFacts.TryGetValue(model, out facts)
               || (direct.PricingAliases.TryGetValue(model, out var target) && direct.ModelFacts.TryGetValue(target, out facts));
    }

    /// <summary>The pack's subscription capacity weight; 1 for a provider without a pack.</summary>
    public static decimal ResolveSubscriptionCapacityWeight(string providerName, string model)
        => TryGet(providerName, out var pack) ? pack.SubscriptionCapacityWeight : 1m;
}
