/*
 * Returns term frequencies for the given set of terms, in the context of a pack request.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextTermFrequencyProvider
{
    Task<ContextTermFrequencies> GetTermFrequenciesAsync(
        ContextPackRequest request,
        IReadOnlyCollection<string> terms,
        CancellationToken ct = default);
}
