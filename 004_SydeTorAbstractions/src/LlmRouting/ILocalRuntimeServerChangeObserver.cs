/*
 * Receives only the provider name, so an observer must re-read any endpoint state it needs; the
 * change is already committed when the observer is called.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional edge notification for a provider that changes ownership of its
/// managed local endpoint. Implementations are invoked after the managed
/// runtime change has been committed; observers must return promptly and
/// never allow one failing edge handler to suppress others.
/// </summary>
public interface ILocalRuntimeServerChangeObserver
{
    void OnLocalRuntimeServerChanged(string providerName);
}
