/*
 * Compares two provider-pack revisions field by field and appends a readable issue string for
 * every identity change, endpoint change or silent loss, returning StrictlyCompatible only when no
 * issue was found. Evaluate checks identity strings and default tiers first, then each pack
 * section that both revisions share, handing list and tier checks to two helpers that append into
 * one shared issues list. A model ID in the retired set suppresses its removal findings
 * everywhere. Additions, price changes and gains are never reported; only drops, shrinkage and
 * changes are.
 */
namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>Result of comparing two controlled provider-pack upgrade revisions.</summary>
public sealed record ProviderPackUpgradeResult(
    ProviderPackUpgradeOutcome Outcome,
    IReadOnlyList<string> Issues);

/// <summary>Deterministic, advisory comparison of two provider-pack document snapshots.</summary>
public static class ProviderPackUpgradeVerdict
{
    /// <summary>
    /// Compares <paramref name="previous"/> and <paramref name="next"/> and returns whether the proposed
    /// upgrade is strictly compatible or requires review. Model removals are tolerated when the
    /// removed IDs appear in <paramref name="explicitlyRetiredModels"/>; any other issue requires review.
    /// </summary>
    public static ProviderPackUpgradeResult Evaluate(
        ProviderPackDocument previous,
        ProviderPackDocument next,
        IReadOnlySet<string>? explicitlyRetiredModels = null)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(next);

        // The single list every check appends to; its order follows the order of the checks, so
        // the same inputs always give the same output.
        var issues = new List<string>();

        // PackId and ExecutionDialect compare case-sensitively, while ProviderName ignores case,
        // so "Foo" becoming "foo" is an issue for the dialect but not for the provider name.
        if (!string.Equals(previous.PackId, next.PackId, StringComparison.Ordinal))
            issues.Add($"PackId changed from '{previous.PackId}' to '{next.PackId}'.");
        if (!string.Equals(previous.ProviderName, next.ProviderName, StringComparison.OrdinalIgnoreCase))
            issues.Add($"ProviderName changed from '{previous.ProviderName}' to '{next.ProviderName}'.");
        if (!string.Equals(previous.ExecutionDialect, next.ExecutionDialect, StringComparison.Ordinal))
            issues.Add($"ExecutionDialect changed from '{previous.ExecutionDialect}' to '{next.ExecutionDialect}'.");
        // A tier is flagged only when it goes from non-blank to blank; swapping Frontier from one
        // model ID to another is not reported.
        CheckTierPreserved("Frontier", previous.ModelDefaults.Frontier, next.ModelDefaults.Frontier, issues);
        CheckTierPreserved("Balanced", previous.ModelDefaults.Balanced, next.ModelDefaults.Balanced, issues);
        CheckTierPreserved("Economy", previous.ModelDefaults.Economy, next.ModelDefaults.Economy, issues);
        CheckTierPreserved("Embedding", previous.ModelDefaults.Embedding, next.ModelDefaults.Embedding, issues);

        // Deep comparison runs only when both revisions have DirectApi; if exactly one has it, the
        // else branch reports a kind change, and if neither has it nothing is added.
        if (previous.DirectApi is { } prevDirect && next.DirectApi is { } nextDirect)
        {
            if (!string.Equals(prevDirect.BaseUrl, nextDirect.BaseUrl, StringComparison.OrdinalIgnoreCase))
                issues.Add($"DirectApi BaseUrl changed from '{prevDirect.BaseUrl}' to '{nextDirect.BaseUrl}'.");
            if (prevDirect.ListedPricesBoundCost != nextDirect.ListedPricesBoundCost)
                issues.Add($"ListedPricesBoundCost changed from {prevDirect.ListedPricesBoundCost} to {nextDirect.ListedPricesBoundCost}.");
            // With a null retired set, Contains is never called and the null result fails the ==
            // true test, so no model counts as retired; matching follows the set's own comparer.
            bool IsRetired(string model) => explicitlyRetiredModels?.Contains(model) == true;
            CheckModelsPreserved("DefaultModels", prevDirect.DefaultModels, nextDirect.DefaultModels, IsRetired, issues);
            CheckModelsPreserved("ModelScoutCandidates", prevDirect.ModelScoutCandidates, nextDirect.ModelScoutCandidates, IsRetired, issues);
            CheckModelsPreserved("AutomaticMeteredCandidates", prevDirect.AutomaticMeteredCandidates, nextDirect.AutomaticMeteredCandidates, IsRetired, issues);

            // Only IDs present in the previous facts are visited, so facts that are new in the
            // next revision are never examined.
            foreach (var (modelId, prevFacts) in prevDirect.ModelFacts)
            {
                if (IsRetired(modelId))
                    continue;
                if (!nextDirect.ModelFacts.TryGetValue(modelId, out var nextFacts))
                {
                    issues.Add($"ModelFacts entry '{modelId}' was removed without explicit retirement.");
                    continue;
                }
                // Pricing counts as lost only when a non-null cost becomes null; a change such as
                // 0.5 to 2.0 passes.
                if ((prevFacts.InputCostPer1K is not null && nextFacts.InputCostPer1K is null)
                    || (prevFacts.OutputCostPer1K is not null && nextFacts.OutputCostPer1K is null))
                    issues.Add($"Model '{modelId}' lost reviewed pricing.");
                // These flags are nullable: true becoming false or null is a loss, but null
                // becoming false is not.
                if (prevFacts.SupportsChat == true && nextFacts.SupportsChat != true)
                    issues.Add($"Model '{modelId}' lost SupportsChat.");
                if (prevFacts.SupportsVision == true && nextFacts.SupportsVision != true)
                    issues.Add($"Model '{modelId}' lost SupportsVision.");
                // The explicit null test is needed because comparing null with < yields false. For
                // example, 128000 to 64000 reports "from 128000 to 64000", and 128000 to null
                // reports "to null"; a previous value of zero, below zero or null is never
                // checked.
                if (prevFacts.MaxContextTokens is { } prevContext && prevContext > 0
                    && (nextFacts.MaxContextTokens is null || nextFacts.MaxContextTokens < prevContext))
                    issues.Add($"Model '{modelId}' shrank MaxContextTokens from {prevContext} to {nextFacts.MaxContextTokens?.ToString() ?? "null"}.");
            }

            // An alias may leave PricingAliases without an issue when the next ModelFacts holds a
            // key with the same name.
            foreach (var (alias, _) in prevDirect.PricingAliases)
            {
                if (IsRetired(alias))
                    continue;
                if (!nextDirect.PricingAliases.ContainsKey(alias) && !nextDirect.ModelFacts.ContainsKey(alias))
                    issues.Add($"PricingAlias '{alias}' disappeared without retirement or promotion to ModelFacts.");
            }
        }
        else if ((previous.DirectApi is null) != (next.DirectApi is null))
        {
            issues.Add("Provider pack kind (DirectApi) changed.");
        }

        if (previous.SubscriptionCli is { } prevCli && next.SubscriptionCli is { } nextCli)
        {
            bool IsRetired(string model) => explicitlyRetiredModels?.Contains(model) == true;
            CheckModelsPreserved("SubscriptionCli.BuiltInModels", prevCli.BuiltInModels, nextCli.BuiltInModels, IsRetired, issues);
        }
        else if ((previous.SubscriptionCli is null) != (next.SubscriptionCli is null))
        {
            issues.Add("Provider pack kind (SubscriptionCli) changed.");
        }

        if (previous.OpenRouter is { } prevOr && next.OpenRouter is { } nextOr)
        {
            if (!string.Equals(prevOr.BaseUrl, nextOr.BaseUrl, StringComparison.OrdinalIgnoreCase))
                issues.Add($"OpenRouter BaseUrl changed from '{prevOr.BaseUrl}' to '{nextOr.BaseUrl}'.");
            bool IsRetired(string model) => explicitlyRetiredModels?.Contains(model) == true;
            CheckModelsPreserved("OpenRouter.DefaultModels", prevOr.DefaultModels, nextOr.DefaultModels, IsRetired, issues);
        }
        else if ((previous.OpenRouter is null) != (next.OpenRouter is null))
        {
            issues.Add("Provider pack kind (OpenRouter) changed.");
        }

        // There is no severity: a single issue of any kind means RequiresReview.
        var outcome = issues.Count == 0
            ? ProviderPackUpgradeOutcome.StrictlyCompatible
            : ProviderPackUpgradeOutcome.RequiresReview;
        return new ProviderPackUpgradeResult(outcome, issues);
    }

    /// <summary>
    /// Whitespace-only counts as blank on both sides, so "  " becoming null is not a removal.
    /// </summary>
    private static void CheckTierPreserved(string tierName, string? previous, string? next, List<string> issues)
    {
        if (!string.IsNullOrWhiteSpace(previous) && string.IsNullOrWhiteSpace(next))
            issues.Add($"ModelDefaults.{tierName} ('{previous}') was removed.");
    }

    private static void CheckModelsPreserved(
        string listName,
        IReadOnlyList<string> previous,
        IReadOnlyList<string> next,
        Func<string, bool> isRetired,
        List<string> issues)
    {
        // Lookups ignore case, so "Model-A" becoming "model-a" is not a removal, even though the
        // retired check uses the set's own comparer. A missing ID that appears twice in the
        // previous list yields two issues.
        var nextSet = new HashSet<string>(next, StringComparer.OrdinalIgnoreCase);
        foreach (var model in previous)
        {
            // Retirement is checked before membership, so a retired ID is skipped whether or not
            // it remains in the next list.
            if (isRetired(model))
                continue;
            if (!nextSet.Contains(model))
                issues.Add($"{listName} model '{model}' was removed without explicit retirement.");
        }
    }
}
