/*
 * The result is nullable, so callers must handle an object that has no view.
 */
namespace SydeTor.Abstractions.Ontology;

/// <summary>Composes a display view model; ontology never owns runtime/provider state.</summary>
public interface IObjectViewProvider
{
    Task<ObjectView?> GetObjectViewAsync(
        ObjectRef objectRef,
        CancellationToken ct = default);
}
