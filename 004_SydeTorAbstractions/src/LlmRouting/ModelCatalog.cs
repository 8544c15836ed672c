/*
 * Names the three route kinds with a case-insensitive check that a string is one of them, and
 * holds default local embedding and vision models.
 */
using System;

namespace SydeTor.Abstractions.LlmRouting;

public static class ModelCatalogRouteKind
{
    public const string Local = "local";
    public const string SubscriptionCli = "subscription-cli";
    public const string DirectApi = "api";

    /// <summary>
    /// The comparison ignores case, so "LOCAL" counts as known; null or any other text returns
    /// false.
    /// </summary>
    public static bool IsKnown(string? routeKind) =>
        string.Equals(routeKind, Local, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(routeKind, SubscriptionCli, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(routeKind, DirectApi, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Each default applies only when that argument is left out.
/// </summary>
public sealed record ModelCatalogLocalDefaults(
    string Embedding = "nomic-embed-text",
    string Vision = "gemma4:12b-mlx");
