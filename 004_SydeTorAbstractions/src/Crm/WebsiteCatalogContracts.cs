/*
 * Immutable records carry the catalog in both directions: a sync request pushes catalog items in,
 * a response returns the same item shape with a workspace name and timestamp, and order lines send
 * chosen products back for a payment request. Every property is init-only with a default, so a
 * payload that omits a field keeps that default instead of null.
 */
namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Catalog product exposed to the static website marketplace. Subset of the CRM's product data, scoped to what
/// the marketing site needs to render a product card and submit a Payment Request.
/// </summary>
public sealed record WebsiteCatalogItemDto
{
    public string ProductCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// An unset kind and billing interval describe a one-time digital product; BillingInterval is
    /// nullable, so an explicit null still replaces its default.
    /// </summary>
    public string ProductKind { get; init; } = "Digital";
    public string? BillingInterval { get; init; } = "OneTime";
    public decimal UnitPrice { get; init; }
    public string Currency { get; init; } = "USD";
    public string? UnitLabel { get; init; }
    public int TrialDays { get; init; }
    public string? ExternalLookupKey { get; init; }
    /// <summary>
    /// Both flags default to true, so a payload that omits them yields a published, active product.
    /// </summary>
    public bool IsPublishedOnWebsite { get; init; } = true;
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Curated bundle contents. Empty unless this product is a Bundle.
    /// </summary>
    public IReadOnlyList<WebsiteCatalogBundleItemDto> BundleComponents { get; init; } = [];
}

/// <summary>
/// Curated bundle component summary used to render the pill's "Bundle: 3 products" row inside the cart.
/// </summary>
public sealed record WebsiteCatalogBundleItemDto
{
    public string ChildProductCode { get; init; } = string.Empty;
    public string ChildProductName { get; init; } = string.Empty;
    /// <summary>
    /// No default, so an unset ratio is 0.
    /// </summary>
    public decimal QuantityRatio { get; init; }
}

public sealed record WebsiteCatalogSyncRequest
{
    /// <summary>
    /// Record equality compares this list by reference, so two requests with equal contents in
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<WebsiteCatalogItemDto> Products { get; init; } = [];
}

public sealed record WebsiteCatalogResponseDto
{
    public string WorkspaceName { get; init; } = string.Empty;
    /// <summary>
    /// The default is read when the object is created, so a response deserialized without this
    /// field carries the deserialization time.
    /// </summary>
    public DateTimeOffset GeneratedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<WebsiteCatalogItemDto> Products { get; init; } = [];
}

/// <summary>
/// One line that the website pill is requesting.
/// </summary>
public sealed record WebsiteOrderLineDto
{
    public string ProductCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    /// <summary>
    /// A line that omits Quantity orders one unit; being decimal, fractional quantities pass
    /// through.
    /// </summary>
    public decimal Quantity { get; init; } = 1;
    public decimal UnitPrice { get; init; }
    public string? ProductKind { get; init; }
    public string? BillingInterval { get; init; }
    public string? ExternalLookupKey { get; init; }
    public string? Notes { get; init; }
}
