/*
 * Supplies the injector names to use for a given profile id.
 */
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

public interface IInjectorListProvider
{
    IReadOnlyList<string> GetForProfile(Guid profileId);
}
