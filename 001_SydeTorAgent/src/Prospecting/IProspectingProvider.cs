/*
 * Base contract for every prospecting provider: each one exposes its metadata.
 */
namespace SydeTor.Agent.Prospecting;

public interface IProspectingProvider
{
    ProspectProviderMetadata Metadata { get; }
}
