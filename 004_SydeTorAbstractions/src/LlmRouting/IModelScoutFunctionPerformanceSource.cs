/*
 * Returns the ModelScoutFunctionPerformance rows for one function type as a read-only list,
 * possibly empty, with no way to write back through it.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional quality/efficiency read-model source.
/// Returned values are projections, never a second store or configuration edit.
/// </summary>
public interface IModelScoutFunctionPerformanceSource
{
    Task<IReadOnlyList<ModelScoutFunctionPerformance>> ReadAsync(
        string functionType,
        CancellationToken ct = default);
}
