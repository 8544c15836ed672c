namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Durable keyed store for provider-model pricing.
///
/// Storage shape: rows keyed by <see cref="ModelPricingRecord.HashKey"/>
/// (the "provider_model" form used by ILlmCostService). All columns
/// (provider, model, cost, deployment, ctx, vision, embedding) live under
/// one key.
/// </summary>
public interface IModelPricingStore
{
    /// <summary>
    /// True when at least one row is stored. Used on app start to decide
    /// whether to seed from the discovery pass.
    /// </summary>
    Task<bool> HasAnyAsync(CancellationToken ct = default);

    /// <summary>
    /// Return every stored row. Order is unspecified — callers that need a
    /// stable order (e.g. tests comparing snapshots) sort downstream.
    /// </summary>
    Task<IReadOnlyList<ModelPricingRecord>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Upsert rows keyed by <see cref="ModelPricingRecord.HashKey"/>.
    /// Empty list is a no-op. Existing rows for matching keys are
    /// overwritten with the inbound row — no field-level merging.
    /// </summary>
    Task UpsertAsync(IReadOnlyList<ModelPricingRecord> rows, CancellationToken ct = default);
}
