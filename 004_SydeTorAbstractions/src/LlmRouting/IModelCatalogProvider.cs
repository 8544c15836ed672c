/*
 * RefreshAsync returns a non-null document, while Current and LastRefreshedUtc are nullable, so
 * readers of them must handle null.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface IModelCatalogProvider
{
    ModelCatalogDocument? Current { get; }
    DateTime? LastRefreshedUtc { get; }

    Task<ModelCatalogDocument> RefreshAsync(CancellationToken ct = default);
}
