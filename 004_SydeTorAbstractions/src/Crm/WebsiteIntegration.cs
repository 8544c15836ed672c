/*
 * Defines fixed string values for website API scopes, catalog product kinds and billing intervals,
 * each with an All list. Normalize maps free-form input onto one canonical spelling, falling back
 * to a default when the input is empty or unknown.
 */
using System.ComponentModel.DataAnnotations;

namespace SydeTor.Abstractions.Crm;

/// <summary>The website API only reads/writes these marketplace areas.</summary>
public static class WebsiteIntegrationScopes
{
    public const string Leads = "website:leads";
    public const string Catalog = "website:catalog";
    public const string Orders = "website:orders";
    public const string Tickets = "website:tickets";
    /// <summary>
    /// All holds exactly the four scopes declared above.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Leads, Catalog, Orders, Tickets];
}

/// <summary>Normalized marketing-catalog product kinds.</summary>
public static class WebsiteProductKinds
{
    public const string Physical = "Physical";
    public const string Digital = "Digital";
    public const string Subscription = "Subscription";
    public const string Service = "Service";
    public const string Bundle = "Bundle";
    /// <summary>
    /// The order of All does not affect Normalize, since at most one kind can match any given
    /// input.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Subscription, Digital, Service, Physical, Bundle];
    /// <summary>
    /// The input " physical " becomes "Physical", while "hardware", null or blank input becomes
    /// Digital.
    /// </summary>
    public static string Normalize(string? value) => string.IsNullOrWhiteSpace(value)
        ? Digital : All.FirstOrDefault(k => string.Equals(k, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Digital;
}
public static class WebsiteBillingIntervals
{
    public const string OneTime = "OneTime";
    public const string Monthly = "Monthly";
    public const string Annual = "Annual";
    public static readonly IReadOnlyList<string> All = [OneTime, Monthly, Annual];
    /// <summary>
    /// The input "monthly" becomes Monthly, while "weekly" or blank input falls back to OneTime.
    /// </summary>
    public static string Normalize(string? value) => string.IsNullOrWhiteSpace(value)
        ? OneTime : All.FirstOrDefault(k => string.Equals(k, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? OneTime;
}
