/*
 * Classifies local models as abliterated, uncensored or unknown, either by whole-word matching on
 * the model name and tags or from a stored preference. A stored preference wins only when its
 * normalized endpoint, model name and digest all match. The records carry Ollama inventory, pull
 * progress and test results.
 */
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.LocalRuntime;

public static partial class LocalModelBehaviors
{
    /// <summary>
    /// The label must be bounded by a non-word character, underscore or string edge, so
    /// "x_abliterated" matches but "abliteratedx" does not.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\W_])abliterated(?:[\W_]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Abliterated();

    [GeneratedRegex(@"(?:^|[\W_])uncensored(?:[\W_]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Uncensored();

    public static LocalModelClassification Classify(string model, IEnumerable<string>? tags = null)
    {
        // Null tags leave only the model name to search.
        var text = string.Join(" ", tags?.Prepend(model) ?? [model]);
        // Abliterated is tested first, so text carrying both labels is classified Abliterated.
        return Abliterated().IsMatch(text)
            ? new(LocalModelBehavior.Abliterated, "Publisher model name or tags; not independently verified")
            : Uncensored().IsMatch(text)
                ? new(LocalModelBehavior.Uncensored, "Publisher model name or tags; method not established")
                : new(LocalModelBehavior.Unknown, "No abliterated or uncensored label found");
    }

    public static LocalModelClassification Classify(
        string endpoint, OllamaInstalledModel model, IEnumerable<LocalModelPreference> preferences)
    {
        var preference = Preference(endpoint, model, preferences);
        // Without a preference only the name is matched, with no tags.
        return preference is null
            ? Classify(model.Name)
            : new(
                preference.Behavior,
                preference.PublisherUrl is null
                    ? "Your classification for this installed version"
                    : $"Publisher tags from {preference.PublisherUrl}; not independently verified");
    }

    /// <summary>
    /// Requiring the digest ties a preference to one installed version, so a re-pulled model with a
    /// new digest loses it.
    /// </summary>
    public static LocalModelPreference? Preference(
        string endpoint, OllamaInstalledModel model, IEnumerable<LocalModelPreference> preferences) =>
        preferences.FirstOrDefault(p =>
            EndpointKey(p.Endpoint) == EndpointKey(endpoint) &&
            p.Model == model.Name &&
            p.Digest == model.Digest);

    public static string EndpointKey(string endpoint) =>
        new Uri(endpoint.TrimEnd('/') + '/').AbsoluteUri;
}

public sealed record OllamaInstalledModel(
    string Name,
    string Digest,
    long SizeBytes,
    IReadOnlyList<string> Capabilities,
    bool IsOnDevice = false)
{
    public bool SupportsTools => Capabilities.Contains("tools", StringComparer.OrdinalIgnoreCase);
    /// <summary>Ollama's show data describes weights stored on this machine.</summary>
    public bool HasInstalledWeights { get; init; }
    /// <summary>The architecture's block count, when show data reports a positive one.</summary>
    public int? LayerCount { get; init; }
}

public sealed record OllamaInventory(string Version, IReadOnlyList<OllamaInstalledModel> Models);

public sealed record OllamaPullProgress(string Status, long Completed, long Total)
{
    /// <summary>
    /// Completed 50 of Total 200 gives 25; a zero Total gives null, and overshoot is clamped to
    /// 100.
    /// </summary>
    public double? Percent => Total <= 0 ? null : Math.Clamp(100d * Completed / Total, 0, 100);
}

public sealed record OllamaModelTest(bool Passed, string Message, TimeSpan Elapsed);
