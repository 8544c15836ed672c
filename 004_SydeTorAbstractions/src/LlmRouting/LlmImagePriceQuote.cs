using System;

namespace SydeTor.Abstractions.LlmRouting
{
    /// <summary>
    /// One host-owned upper-bound image-price quotation.
    /// </summary>
    public sealed record LlmImagePriceQuote(
        string Provider,
        string Model,
        decimal UpperBoundUsd,
        string PriceVersion,
        DateTime ObservedAtUtc);
}
