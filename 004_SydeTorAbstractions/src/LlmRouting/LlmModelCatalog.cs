/*
 * Describes a catalog of language-model entries and finds one by provider and model name, falling
 * back to the part of the model name before '@'. It also holds immutable per-lane route overrides
 * that a preference store reads, saves or updates through a mutator function. A failure-kind
 * extension decides which routing failures go to the user rather than being re-routed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// The nullable capability fields can be left null, which is a separate state from false or zero.
/// </summary>
public sealed record ModelCatalogEntry
{
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string RouteKind { get; init; } = "";
    public LlmModelTier Tier { get; init; } = LlmModelTier.Balanced;
    public int Priority { get; init; }
    public int RequiredMemoryGb { get; init; }
    public bool RecommendedLocalPull { get; init; }
    public decimal SubscriptionWeight { get; init; }
    public bool? SupportsTools { get; init; }
    public bool? SupportsVision { get; init; }
    public int? MaxContextTokens { get; init; }
    public bool Blocked { get; init; }
    public string? BlockReason { get; init; }

    /// <summary>The catalog's capability score of the route, when it carries one.</summary>
    public decimal? CapabilityScore { get; init; }

    /// <summary>How the route fared recently, when the catalog was joined with local call outcomes.</summary>
    public ModelResilienceHealth? ResilienceHealth { get; init; }
    /// <summary>
    /// The default dictionary matches keys case-insensitively, but a value supplied through init
    /// keeps that dictionary's own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement> Settings { get; init; }
        = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase);
}

public sealed record ModelCatalogDocument
{
    public int SchemaVersion { get; init; } = 2;
    public string CatalogVersion { get; init; } = "";
    public string CatalogSha256 { get; init; } = "";
    public DateTime PublishedAtUtc { get; init; }
    public ModelCatalogLocalDefaults LocalDefaults { get; init; }
        = new("nomic-embed-text", "gemma4:12b-mlx");
    public IReadOnlyList<ModelCatalogEntry> Models { get; init; } = Array.Empty<ModelCatalogEntry>();

    /// <summary>
    /// Returns the first entry whose provider matches the canonical provider name and whose model
    /// matches the trimmed model name, ignoring case. An exact match always wins over the '@'
    /// fallback. Blank input returns null.
    /// </summary>
    public ModelCatalogEntry? Find(string provider, string model)
    {
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model))
            return null;
        var canonicalProvider = OllamaProviderFamily.CanonicalCatalogName(provider.Trim());
        var trimmedModel = model.Trim();
        // Guards against a null list, which deserialization could store despite the default.
        var models = Models ?? Array.Empty<ModelCatalogEntry>();
        for (var i = 0; i < models.Count; i++)
        {
            var entry = models[i];
            if (string.Equals(entry.Provider, canonicalProvider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Model, trimmedModel, StringComparison.OrdinalIgnoreCase))
                return entry;
        }

        var atIndex = trimmedModel.IndexOf('@');
        // No '@', or '@' as the first character, leaves no base name, so the lookup fails.
        if (atIndex <= 0)
            return null;

        // For "llama3 @q4" the base becomes "llama3", which is then matched with the same provider
        // rule as before.
        var baseModel = trimmedModel[..atIndex].TrimEnd();
        for (var i = 0; i < models.Count; i++)
        {
            var entry = models[i];
            if (string.Equals(entry.Provider, canonicalProvider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Model, baseModel, StringComparison.OrdinalIgnoreCase))
                return entry;
        }

        return null;
    }
}

public sealed record LlmLaneRouteOverride(string Provider, string Model);

public sealed record LlmLaneSettingsSnapshot(
    bool AutomaticModeEnabled = true,
    LlmLaneRouteOverride? Background = null,
    LlmLaneRouteOverride? Chat = null,
    LlmLaneRouteOverride? Deep = null,
    string? Revision = null)
{
    /// <summary>
    /// Returns null both for a lane with no override and for a lane value outside the three handled
    /// here.
    /// </summary>
    public LlmLaneRouteOverride? GetOverride(LlmWorkLane lane) => lane switch
    {
        LlmWorkLane.Background => Background,
        LlmWorkLane.Chat => Chat,
        LlmWorkLane.Deep => Deep,
        _ => null
    };

    /// <summary>
    /// Returns a new snapshot and leaves this one untouched. Passing null or a blank route clears
    /// that lane's override. An unhandled lane returns the same instance unchanged.
    /// </summary>
    public LlmLaneSettingsSnapshot WithOverride(LlmWorkLane lane, LlmLaneRouteOverride? route) => lane switch
    {
        LlmWorkLane.Background => this with { Background = Normalize(route) },
        LlmWorkLane.Chat => this with { Chat = Normalize(route) },
        LlmWorkLane.Deep => this with { Deep = Normalize(route) },
        _ => this
    };

    /// <summary>
    /// Stores a trimmed copy only when both parts have text. Otherwise the override becomes null.
    /// </summary>
    private static LlmLaneRouteOverride? Normalize(LlmLaneRouteOverride? route)
        => route is not null && !string.IsNullOrWhiteSpace(route.Provider) && !string.IsNullOrWhiteSpace(route.Model)
            ? new LlmLaneRouteOverride(route.Provider.Trim(), route.Model.Trim())
            : null;
}

public interface ILlmLanePreferenceStore
{
    Task<LlmLaneSettingsSnapshot> GetAsync(CancellationToken ct = default);
    Task SaveAsync(LlmLaneSettingsSnapshot snapshot, CancellationToken ct = default);
    /// <summary>
    /// The default accessors do nothing, so subscribers get no notifications unless an
    /// implementation overrides them.
    /// </summary>
    event EventHandler? Changed
    {
        add { }
        remove { }
    }
    /// <summary>
    /// The mutator receives the current snapshot and returns the one to keep. This allows a
    /// read-modify-write in one call, for example with WithOverride.
    /// </summary>
    Task<LlmLaneSettingsSnapshot> UpdateAsync(
        Func<LlmLaneSettingsSnapshot, LlmLaneSettingsSnapshot> mutator,
        CancellationToken ct = default);
}

/// <summary>
/// Every failure kind not listed here yields false.
/// </summary>
public static class LaneRouteFailureKindExtensions
{
    /// <summary>True when the failure must surface to the user rather than be silently re-routed.</summary>
    public static bool IsUserActionRequired(this LaneRouteFailureKind kind) => kind is
        LaneRouteFailureKind.Auth
        or LaneRouteFailureKind.QuotaPolicy
        or LaneRouteFailureKind.ModelNotFound
        or LaneRouteFailureKind.ProviderMissing
        or LaneRouteFailureKind.NotRouted;
}
