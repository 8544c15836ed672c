/*
 * One async, cancellable call returns the provider's whole LlmModelCatalog, against which
 * configured model names are checked.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Supplies the provider-owned model catalog used to validate configured models.
/// </summary>
public interface ILlmModelCatalogProvider
{
    Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken cancellationToken = default);
}
