/*
 * Tests the chat model picker's pure functions, which turn candidates into ranked rows and then
 * filter, group and label them. Filtering is by chip, provider and search, and grouping covers the
 * best rows per provider and the sections that follow the view. Pins persist as JSON, and price
 * labels come from subscription, local and list-price data. Rows builds one fixed five-candidate
 * list that most tests share, with row keys in the form "Provider|Model".
 */
namespace SydeTor.Chat.Tests;

public sealed class ChatModelPickerModelTests
{
    private static readonly HashSet<string> NoPins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The embedding candidate is included so the ranking test can check that it is dropped. Pins
    /// are optional and passed through.
    /// </summary>
    private static IReadOnlyList<ChatModelPickerItem> Rows(IReadOnlySet<string>? pins = null) => ChatModelPickerModel.FromCandidates(
    [
        new ChatModelCandidate("OpenAI", "gpt-4.1-mini", SupportsVision: true, InputCostPerMTok: 0.4m, OutputCostPerMTok: 1.6m),
        new ChatModelCandidate("OpenAI", "text-embedding-3-small", SupportsVision: false),
        new ChatModelCandidate("Ollama", "llama3.2", SupportsVision: false),
        new ChatModelCandidate("Anthropic", "claude-opus-4", SupportsVision: true, IsRecommended: true, InputCostPerMTok: 15m, OutputCostPerMTok: 75m),
        new ChatModelCandidate("ClaudeCode", "claude-code:default", SupportsVision: false),
    ], pinnedKeys: pins);

    [Fact]
    public void Candidates_drop_embedding_models_and_rank_verified_then_frontier_first()
    {
        var rows = Rows();

        // Four rows remain out of five, so the embedding model is gone, and the recommended
        // Anthropic model comes first.
        Assert.Equal(
            ["Anthropic|claude-opus-4", "ClaudeCode|claude-code:default", "Ollama|llama3.2", "OpenAI|gpt-4.1-mini"],
            rows.Select(r => r.Key));
        var cli = rows.Single(r => r.Provider == "ClaudeCode");
        // The ClaudeCode row is a selectable subscription frontier row even though it has no
        // price.
        Assert.True(cli.IsSubscription && cli.IsFrontier && cli.IsSelectable);
        Assert.True(rows.Single(r => r.Provider == "Ollama").IsLocal);
    }

    /// <summary>
    /// The search "  claude " is trimmed before matching. Vision combined with provider Ollama
    /// yields nothing, because the Ollama row lacks vision.
    /// </summary>
    [Theory]
    [InlineData(ChatModelPickerFilter.Vision, null, null, "Anthropic|claude-opus-4,OpenAI|gpt-4.1-mini")]
    [InlineData(ChatModelPickerFilter.Budget, null, null, "ClaudeCode|claude-code:default,Ollama|llama3.2,OpenAI|gpt-4.1-mini")]
    [InlineData(ChatModelPickerFilter.Local, null, null, "Ollama|llama3.2")]
    [InlineData(ChatModelPickerFilter.All, "openai", null, "OpenAI|gpt-4.1-mini")]
    [InlineData(ChatModelPickerFilter.All, null, "  claude ", "Anthropic|claude-opus-4,ClaudeCode|claude-code:default")]
    [InlineData(ChatModelPickerFilter.Vision, "Ollama", null, "")]
    [InlineData(ChatModelPickerFilter.Pinned, null, null, "Ollama|llama3.2")]
    public void Filter_applies_the_chip_then_the_provider_then_the_search(ChatModelPickerFilter chip, string? provider, string? search, string expected)
    {
        // The pin is stored in upper case, and the case-insensitive set still matches
        // "Ollama|llama3.2".
        var pins = new HashSet<string>(["OLLAMA|LLAMA3.2"], StringComparer.OrdinalIgnoreCase);

        var filtered = ChatModelPickerModel.Filter(Rows(), chip, search, pins, provider);

        Assert.Equal(expected, string.Join(",", filtered.Select(r => r.Key)));
    }

    [Fact]
    public void Best_keeps_at_most_two_rows_per_provider_and_sections_follow_the_view()
    {
        // Four OpenAI models and one Ollama model, all without vision or prices.
        var rows = ChatModelPickerModel.FromCandidates(
            Enumerable.Range(1, 4).Select(i => new ChatModelCandidate("OpenAI", $"gpt-{i}", false))
                .Append(new ChatModelCandidate("Ollama", "llama3.2", false)));
        var pins = new HashSet<string>(["Ollama|llama3.2"], StringComparer.OrdinalIgnoreCase);

        var best = ChatModelPickerModel.SelectBestWorking(rows);
        var home = ChatModelPickerModel.BuildSections(rows, rows, ChatModelPickerFilter.All, null, pins);
        // With a search, a single "Matches" section replaces the home layout.
        var searched = ChatModelPickerModel.BuildSections(rows, rows.Take(1).ToList(), ChatModelPickerFilter.All, "gpt", pins);

        // Only two of the four OpenAI rows are kept, and with Ollama that makes three.
        Assert.Equal(2, best.Count(r => r.Provider == "OpenAI"));
        Assert.Equal(3, best.Count);
        Assert.Equal(["Pinned", "Best working", "All working models"], home.Select(s => s.Title));
        Assert.Equal("Matches", Assert.Single(searched).Title);
        // An empty filtered list gives no sections at all.
        Assert.Empty(ChatModelPickerModel.BuildSections(rows, [], ChatModelPickerFilter.All, null, pins));
    }

    [Fact]
    public void Pinned_keys_round_trip_and_bad_stored_data_means_no_pins()
    {
        // Trimming turns " A " into "A", then "a" is dropped as a case-insensitive duplicate and
        // "" is dropped as empty. The result is sorted, giving ["A","b"].
        var json = ChatModelPickerModel.SerializePinnedKeys(["b", " A ", "a", ""]);

        Assert.Equal("[\"A\",\"b\"]", json);
        Assert.Equal(["A", "b"], ChatModelPickerModel.ParsePinnedKeys(json).Order());
        // Both malformed JSON and a JSON null parse to an empty set.
        Assert.Empty(ChatModelPickerModel.ParsePinnedKeys("{not json"));
        Assert.Empty(ChatModelPickerModel.ParsePinnedKeys("null"));
    }

    /// <summary>
    /// Subscription wins over local, local free shows "Free · Local", zero prices show "Free", and
    /// a missing output price gives no summary.
    /// </summary>
    [Theory]
    [InlineData(false, false, 0.4, 1.6, "$0.40 / $1.60")]
    [InlineData(false, false, 0.0, 0.0, "Free")]
    [InlineData(true, true, null, null, "Included")]
    [InlineData(false, true, null, null, "Free · Local")]
    [InlineData(false, false, 3.0, null, null)]
    public void Price_summary_follows_subscription_local_then_list_price(bool subscription, bool local, double? input, double? output, string? expected)
    {
        // Starts from the first ranked row and overrides only its price-related fields.
        var item = Rows()[0] with
        {
            IsSubscription = subscription,
            IsLocal = local,
            InputCostPerMTok = (decimal?)input,
            OutputCostPerMTok = (decimal?)output,
        };

        Assert.Equal(expected, ChatModelPickerModel.FormatPriceSummary(item));
    }
}
