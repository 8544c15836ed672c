/*
 * Immutable records for a planned creative and its scenes, an encoded asset tied to a creative
 * through CreativeId, and a compute receipt, all shaped for System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

public sealed record MarketingCreativeDefinition(
    Guid Id,
    string Channel,
    string Format,
    DateOnly PlannedDate,
    string Title,
    string Caption,
    string[] SourceIds,
    MarketingCreativeScene[] Scenes,
    string? DestinationUrl = null)
{
    /// <summary>
    /// Set only through an initializer, not the constructor; when null it is left out of written
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Outlet { get; init; }
}

public sealed record MarketingCreativeAsset(
    Guid CreativeId,
    Guid Id,
    string MimeType,
    int Width,
    int Height,
    double? DurationSeconds,
    string Sha256,
    string Base64)
{
    /// <summary>
    /// Like Outlet, it is omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkKind { get; init; }
}

public sealed record MarketingComputeReceipt(
    string Provider,
    string Model,
    string RouteKind,
    string ExecutionId,
    DateTimeOffset CompletedAt);
