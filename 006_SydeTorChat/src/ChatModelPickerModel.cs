/*
 * Turns host model candidates into ranked picker rows and shapes them for display. FromCandidates
 * drops unusable models, flags each row and hands it to Rank. Filter narrows the rows by chip,
 * then by provider, then by search text, and BuildSections groups the result under titles.
 * Provider facets, price and token labels supply row and chip text. ParsePinnedKeys and
 * SerializePinnedKeys store the pinned key set as a JSON string array. Both use case-insensitive
 * keys, so pins compare the same way Filter and BuildSections test them.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Chat;

/// <summary>Shared catalog operations for the chat model picker UI.</summary>
public static class ChatModelPickerModel
{
    /// <summary>Preference key for pinned model keys (JSON array).</summary>
    public const string PinnedPreferenceKey = "chat.model_picker.pinned_models";

    /// <summary>Models shown in the chat model picker — excludes embedding-only models.</summary>
    public static bool IsChatSelectableModel(string model)
    {
        // Null, empty or whitespace model ids are rejected before the embedding check runs, so
        // that lookup only ever receives a real id.
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        return !ModelWorkloadFamilies.IsEmbeddingOnly(model);
    }

    /// <summary>True when the provider runs models on this machine or LAN (no API spend).</summary>
    public static bool IsLocalProvider(string provider) =>
        !string.IsNullOrWhiteSpace(provider)
        && (string.Equals(provider, "Ollama", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider, "LMStudio", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider, "LlamaCpp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider, "FoundryLocal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider, "LanCompute", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the provider uses a paid CLI subscription or native subscription session.</summary>
    public static bool IsSubscriptionProvider(string provider) =>
        !string.IsNullOrWhiteSpace(provider)
        && (SubscriptionCliCatalog.IsSubscriptionCliProvider(provider)
            || provider.EndsWith("Native", StringComparison.OrdinalIgnoreCase));

    /// <summary>Detect frontier or heuristic-pick models from combo model id.</summary>
    public static bool IsFrontierModel(string provider, string model)
    {
        // Both values must be present, because the checks below normalize and substring-match the
        // model id against provider defaults.
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        // A subscription CLI model ending in ":default" counts as frontier without any
        // normalization, whatever name follows the provider.
        if (SubscriptionCliCatalog.IsSubscriptionCliProvider(provider)
            && model.Trim().EndsWith(":default", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The id is normalized once and reused for the recommended-id comparison and the token
        // scan, so both see the same form.
        var normalized = ModelDefaults.NormalizeModelId(provider, model);
        var recommended = ModelDefaults.Frontier(provider);
        if (!string.IsNullOrWhiteSpace(recommended))
        {
            // The recommended default matches either in normalized form or as the raw trimmed
            // strings, so a model written in either style is recognized.
            var recommendedId = ModelDefaults.NormalizeModelId(provider, recommended);
            if (string.Equals(normalized, recommendedId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(model.Trim(), recommended.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // As a last resort, any listed token found anywhere in the normalized id marks the model
        // as frontier; this is a case-insensitive substring test, not a whole-word match.
        foreach (var token in FrontierTokens)
        {
            if (normalized.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Build typed rows from raw host candidates (ready by default).</summary>
    public static IReadOnlyList<ChatModelPickerItem> FromCandidates(
        IEnumerable<ChatModelCandidate> candidates,
        Func<ChatModelCandidate, string>? keySelector = null,
        IReadOnlySet<string>? pinnedKeys = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var items = new List<ChatModelPickerItem>();

        foreach (var candidate in candidates)
        {
            // Blank and embedding-only models are skipped here, so they never reach ranking,
            // filtering or pins.
            if (!IsChatSelectableModel(candidate.Model))
            {
                continue;
            }

            // Without a selector the key is "Provider|Model", which is the format that pinned keys
            // must use to match these rows.
            var key = keySelector?.Invoke(candidate) ?? $"{candidate.Provider}|{candidate.Model}";
            // Every row starts as Available with no detail and no quality score, and ProviderKey is
            // copied from Provider, so grouping falls back to the provider name.
            items.Add(new ChatModelPickerItem(
                Key: key,
                Label: $"{candidate.Provider} / {candidate.Model}",
                Provider: candidate.Provider,
                Model: candidate.Model,
                Vision: candidate.SupportsVision,
                Availability: ChatModelAvailability.Available,
                StatusLabel: "Ready",
                StatusDetail: "",
                IsSubscription: IsSubscriptionProvider(candidate.Provider),
                IsLocal: IsLocalProvider(candidate.Provider),
                IsFrontier: IsFrontierModel(candidate.Provider, candidate.Model),
                IsVerified: candidate.IsRecommended,
                QualityScore: null,
                ContextTokens: candidate.ContextTokens,
                DisplayName: candidate.DisplayName,
                InputCostPerMTok: candidate.InputCostPerMTok,
                OutputCostPerMTok: candidate.OutputCostPerMTok,
                Tier: candidate.Tier,
                ProviderKey: candidate.Provider));
        }

        // An empty case-insensitive set stands in when no pins are given, because Rank rejects a
        // null set.
        return Rank(items, pinnedKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Decision-grade ordering: ready local/subscription models before API-key models.</summary>
    public static IReadOnlyList<ChatModelPickerItem> Rank(
        IEnumerable<ChatModelPickerItem> items,
        IReadOnlySet<string> pinnedKeys)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(pinnedKeys);

        // Each ThenBy decides only ties left by the keys before it, in this order: availability
        // (Available 0, Unverified 1, anything else 2), verified, frontier, quality score, subscription,
        // then provider and label A–Z. A null score counts as -1, so it sorts below any score of
        // zero or more.
        return items
            .OrderBy(item => AvailabilityRank(item.Availability))
            .ThenByDescending(item => item.IsVerified)
            .ThenByDescending(item => item.IsFrontier)
            .ThenByDescending(item => item.QualityScore ?? -1)
            .ThenByDescending(item => item.IsSubscription)
            .ThenBy(item => item.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Top diverse ready models for the "Best working" section (max per provider to avoid spam).
    /// </summary>
    public static IReadOnlyList<ChatModelPickerItem> SelectBestWorking(
        IEnumerable<ChatModelPickerItem> items,
        int maxTotal = 5,
        int maxPerProvider = 2)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A zero or negative limit gives an empty list, which also stops the Best filter from
        // showing anything.
        if (maxTotal <= 0 || maxPerProvider <= 0)
        {
            return Array.Empty<ChatModelPickerItem>();
        }

        // Only selectable rows are ranked, so an unselectable row can never fill a Best slot,
        // whatever its flags.
        var ranked = Rank(items.Where(item => item.IsSelectable), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var perProvider = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ChatModelPickerItem>(Math.Min(maxTotal, ranked.Count));

        foreach (var item in ranked)
        {
            // Rows arrive best first, so each provider keeps its top rows. With the defaults,
            // ranked A1, A2, A3, B1, C1, C2 gives A1, A2, B1, C1, C2; A3 is skipped because A
            // already has two.
            var count = perProvider.GetValueOrDefault(item.Provider);
            if (count >= maxPerProvider)
            {
                continue;
            }

            perProvider[item.Provider] = count + 1;
            result.Add(item);
            // Stopping once the total is reached keeps the list at most maxTotal long even when
            // many providers remain.
            if (result.Count >= maxTotal)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>Apply picker filter and fuzzy search.</summary>
    public static IReadOnlyList<ChatModelPickerItem> Filter(
        IEnumerable<ChatModelPickerItem> items,
        ChatModelPickerFilter filter,
        string? search,
        IReadOnlySet<string> pinnedKeys)
        => Filter(items, filter, search, pinnedKeys, providerFilter: null);

    /// <summary>Apply picker filter, optional provider constraint, and fuzzy search.</summary>
    public static IReadOnlyList<ChatModelPickerItem> Filter(
        IEnumerable<ChatModelPickerItem> items,
        ChatModelPickerFilter filter,
        string? search,
        IReadOnlySet<string> pinnedKeys,
        string? providerFilter)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(pinnedKeys);

        // Only one chip applies at a time. Best is already capped by SelectBestWorking, so any
        // provider or search filter later can only shrink those five.
        IEnumerable<ChatModelPickerItem> filtered = filter switch
        {
            ChatModelPickerFilter.Best => SelectBestWorking(items),
            ChatModelPickerFilter.Pinned => items.Where(item => pinnedKeys.Contains(item.Key)),
            ChatModelPickerFilter.Subscription => items.Where(item => item.IsSubscription),
            ChatModelPickerFilter.Local => items.Where(item => item.IsLocal),
            ChatModelPickerFilter.Vision => items.Where(item => item.Vision),
            ChatModelPickerFilter.Budget => items.Where(IsBudgetFriendly),
            _ => items
        };

        // The provider target matches either the effective provider key or the raw provider name,
        // ignoring case, so facet keys from GetProviderFacets select their rows.
        if (!string.IsNullOrWhiteSpace(providerFilter))
        {
            var target = providerFilter.Trim();
            filtered = filtered.Where(item =>
                string.Equals(EffectiveProviderKey(item), target, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Provider, target, StringComparison.OrdinalIgnoreCase));
        }

        // A whitespace-only search counts as no search. The query is trimmed once here, so
        // MatchesSearch always receives a trimmed value.
        var query = search?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return filtered.ToList();
        }

        return filtered
            .Where(item => MatchesSearch(item, query))
            .ToList();
    }

    /// <summary>Local, subscription, or low per-token list price (≤ $1/MTok input).</summary>
    public static bool IsBudgetFriendly(ChatModelPickerItem item)
    {
        // Subscription and local rows count as budget rows even when they have no price data.
        if (item.IsSubscription || item.IsLocal)
        {
            return true;
        }

        // The limit is inclusive: 1.00 passes and 1.01 fails. A row with no input price falls
        // through to the tier check.
        if (item.InputCostPerMTok is { } cost && cost <= 1.0m)
        {
            return true;
        }

        // A priced row above the limit still qualifies with an "economy" or "fast" tier, ignoring
        // case. A row with no price and no tier is not budget-friendly.
        return string.Equals(item.Tier, "economy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Tier, "fast", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Human-friendly provider label (safety net if catalog label is raw).</summary>
    public static string FriendlyProviderName(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            return "Provider";
        }

        // The input is trimmed before each comparison, so padded names map to the same friendly
        // label.
        var trimmed = provider.Trim();
        if (trimmed.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto";
        }

        if (trimmed.Equals("ClaudeCode", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("ClaudeCodeNative", StringComparison.OrdinalIgnoreCase))
        {
            return "Claude";
        }

        if (trimmed.Equals("CodexCli", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("CodexNative", StringComparison.OrdinalIgnoreCase))
        {
            return "ChatGPT";
        }

        if (trimmed.Equals("GeminiCli", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("GeminiNative", StringComparison.OrdinalIgnoreCase))
        {
            return "Gemini";
        }

        if (trimmed.Equals("GrokCli", StringComparison.OrdinalIgnoreCase))
        {
            return "Grok";
        }

        if (trimmed.Equals("LMStudio", StringComparison.OrdinalIgnoreCase))
        {
            return "LM Studio";
        }

        if (trimmed.Equals("HuggingFace", StringComparison.OrdinalIgnoreCase))
        {
            return "Hugging Face";
        }

        if (trimmed.Equals("LanCompute", StringComparison.OrdinalIgnoreCase))
        {
            return "LAN Compute";
        }

        if (trimmed.Equals("FoundryLocal", StringComparison.OrdinalIgnoreCase))
        {
            return "Foundry Local";
        }

        // Unknown providers are shown as their trimmed raw name rather than a placeholder.
        return trimmed;
    }

    /// <summary>Display name minus CLI provider prefix (avoids "Claude • claude-code:sonnet").</summary>
    public static string FriendlyModelName(ChatModelPickerItem item)
    {
        // A non-blank display name always wins and is only trimmed. The prefix stripping below
        // applies just when no display name exists.
        if (!string.IsNullOrWhiteSpace(item.DisplayName))
        {
            return item.DisplayName.Trim();
        }

        return StripCliPrefix(item.Model);
    }

    /// <summary>Strip <c>claude-code:</c> / <c>codex-cli:</c> style prefixes for row titles.</summary>
    public static string StripCliPrefix(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return "";
        }

        var trimmed = model.Trim();
        string[] prefixes =
        [
            "claude-code:",
            "codex-cli:",
            "gemini-cli:",
            "grok-cli:"
        ];

        foreach (var prefix in prefixes)
        {
            // The first matching prefix is removed, ignoring case. The length check means a model
            // equal to a bare prefix is returned as is rather than as an empty title.
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && trimmed.Length > prefix.Length)
            {
                return trimmed[prefix.Length..];
            }
        }

        return trimmed;
    }

    /// <summary>Compact pricing for menu rows: Free · $5.00 / $25.00 · Included · null.</summary>
    public static string? FormatPriceSummary(ChatModelPickerItem item)
    {
        // Subscription is checked before local, so a row flagged as both shows "Included".
        if (item.IsSubscription)
        {
            return "Included";
        }

        if (item.IsLocal)
        {
            return "Free · Local";
        }

        // Both prices must be known. If either is missing the method returns null, and the caller
        // shows no price text.
        if (item.InputCostPerMTok is { } input && item.OutputCostPerMTok is { } output)
        {
            if (input == 0 && output == 0)
            {
                return "Free";
            }

            // Only both-zero prices read "Free". A zero input with a 2.5 output becomes "$0 /
            // $2.50".
            return $"${FormatPerMTok(input)} / ${FormatPerMTok(output)}";
        }

        return null;
    }

    /// <summary>
    /// Costs of 0.01 or more always show two decimals, so 5 becomes "5.00". Formatting uses the
    /// invariant culture, so the separator is always a dot.
    /// </summary>
    private static string FormatPerMTok(decimal cost)
    {
        if (cost >= 0.01m)
        {
            return cost.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Smaller costs keep up to four significant decimals without trailing zeros: 0.005 becomes
        // "0.005", 0.00123 becomes "0.0012", and zero becomes "0".
        return cost.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Provider counts for filter chips, ordered by descending model count.</summary>
    public static IReadOnlyList<ChatModelProviderFacet> GetProviderFacets(
        IEnumerable<ChatModelPickerItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Rows are grouped by effective provider key, ignoring case. Each chip's key is the
        // first-seen spelling, and its label comes from the first row's provider name. Counts sort
        // high to low, and ties sort by label.
        return items
            .GroupBy(EffectiveProviderKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ChatModelProviderFacet(
                group.Key,
                FriendlyProviderName(group.First().Provider),
                group.Count()))
            .OrderByDescending(facet => facet.Count)
            .ThenBy(facet => facet.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A blank ProviderKey falls back to Provider. Facets and the provider filter both use this, so
    /// a chip key always selects its own rows.
    /// </summary>
    private static string EffectiveProviderKey(ChatModelPickerItem item) =>
        string.IsNullOrWhiteSpace(item.ProviderKey) ? item.Provider : item.ProviderKey!;

    /// <summary>Group filtered models into presentation sections.</summary>
    public static IReadOnlyList<ChatModelPickerSection> BuildSections(
        IReadOnlyList<ChatModelPickerItem> allItems,
        IReadOnlyList<ChatModelPickerItem> filtered,
        ChatModelPickerFilter activeFilter,
        string? search,
        IReadOnlySet<string> pinnedKeys,
        string? providerFilter = null)
    {
        ArgumentNullException.ThrowIfNull(allItems);
        ArgumentNullException.ThrowIfNull(filtered);
        ArgumentNullException.ThrowIfNull(pinnedKeys);

        var sections = new List<ChatModelPickerSection>();
        // An empty filtered list yields no sections at all, not even Pinned, even when pins exist
        // in allItems.
        if (filtered.Count == 0)
        {
            return sections;
        }

        // The multi-section layout appears only on the unfiltered view: All chip, no search and no
        // provider. Any other state gets a single titled section.
        var useProductSections = activeFilter == ChatModelPickerFilter.All
            && string.IsNullOrWhiteSpace(search)
            && string.IsNullOrWhiteSpace(providerFilter);

        if (useProductSections)
        {
            // Pinned rows come from the filtered list, but Best comes from allItems. A model can
            // therefore appear in Pinned, Best working and All working models at once.
            var pinnedRows = filtered.Where(item => pinnedKeys.Contains(item.Key)).ToList();
            if (pinnedRows.Count > 0)
            {
                sections.Add(new ChatModelPickerSection("Pinned", pinnedRows));
            }

            var best = SelectBestWorking(allItems);
            if (best.Count > 0)
            {
                sections.Add(new ChatModelPickerSection("Best working", best));
            }

            // The full filtered list is always the last section and repeats rows already shown
            // above it.
            sections.Add(new ChatModelPickerSection("All working models", filtered));
            return sections;
        }

        // Search takes priority over the provider filter, which takes priority over the chip when
        // choosing the single section title.
        var title = !string.IsNullOrWhiteSpace(search)
            ? "Matches"
            : !string.IsNullOrWhiteSpace(providerFilter)
                ? FriendlyProviderName(providerFilter.Trim()) + " models"
                : activeFilter switch
                {
                    ChatModelPickerFilter.Best => "Best working",
                    ChatModelPickerFilter.Pinned => "Pinned models",
                    ChatModelPickerFilter.Subscription => "Subscription models",
                    ChatModelPickerFilter.Local => "Local models",
                    ChatModelPickerFilter.Vision => "Vision-capable models",
                    ChatModelPickerFilter.Budget => "Free & low-cost models",
                    _ => "All working models"
                };

        sections.Add(new ChatModelPickerSection(title, filtered));
        return sections;
    }

    /// <summary>Friendly token count, e.g. 200000 → "200.0k tok".</summary>
    public static string FormatTokens(int tokens)
    {
        // The interpolation uses the current culture, so the decimal separator follows the user's
        // locale. For example, 1500000 becomes "1.5M tok" and 1000 becomes "1.0k tok".
        if (tokens >= 1_000_000)
        {
            return $"{tokens / 1_000_000d:F1}M tok";
        }

        if (tokens >= 1_000)
        {
            return $"{tokens / 1000d:F1}k tok";
        }

        // Values under 1000, including zero and negatives, are shown as the plain integer, so 999
        // becomes "999 tok".
        return $"{tokens} tok";
    }

    /// <summary>Parse pinned keys from persisted JSON.</summary>
    public static HashSet<string> ParsePinnedKeys(string? raw)
    {
        // The set ignores case, matching how pins are compared against row keys in Filter and
        // BuildSections.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return set;
        }

        try
        {
            // The JSON literal null gives a null array. An object, a number or malformed text
            // throws a JsonException, which is handled below.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw);
            if (parsed is null)
            {
                return set;
            }

            // Null and blank entries are dropped and the rest are trimmed. Entries that differ
            // only in case collapse into one.
            foreach (var key in parsed)
            {
                var trimmed = key?.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    set.Add(trimmed);
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Any parse failure returns the still-empty set, so bad stored data means no pins
            // rather than an exception.
            return set;
        }

        return set;
    }

    /// <summary>Serialize pinned keys for persistence.</summary>
    public static string SerializePinnedKeys(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Keys are trimmed, de-duplicated ignoring case (the first spelling wins) and sorted, so
        // output is stable. For example, "b", " A ", "a" is saved as ["A","b"], which
        // ParsePinnedKeys reads back unchanged.
        return System.Text.Json.JsonSerializer.Serialize(
            keys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToArray());
    }

    /// <summary>
    /// Lower ranks sort first in Rank. Every state other than Available and Unverified shares the last place.
    /// </summary>
    private static int AvailabilityRank(ChatModelAvailability availability) => availability switch
    {
        ChatModelAvailability.Available => 0,
        ChatModelAvailability.Unverified => 1,
        _ => 2
    };

    /// <summary>
    /// This is a plain case-insensitive substring test over the query already trimmed by Filter.
    /// There is no fuzzy scoring or typo tolerance.
    /// </summary>
    private static bool MatchesSearch(ChatModelPickerItem item, string query)
    {
        // Labels, names, ids, tier, key and status are all searched, so typing a friendly provider
        // name or a status word such as "Ready" matches rows. Nullable fields count as no match
        // when null.
        if (item.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Provider.Contains(query, StringComparison.OrdinalIgnoreCase)
            || FriendlyProviderName(item.Provider).Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Model.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (item.DisplayName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (item.Tier?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (item.ProviderKey?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || item.Key.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.StatusLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// These substrings are tested against the normalized id in IsFrontierModel, so a short token
    /// matches any id that merely contains it.
    /// </summary>
    private static readonly string[] FrontierTokens =
    [
        "opus", "sonnet", "neon", "gpt-5", "o3", "o4", "grok-4", "pro"
    ];
}
