/*
 * A registry that combines context from named injectors into one nullable string, and a provider
 * that lists injector names for a profile id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

public interface IContextInjectorRegistry
{
    Task<string?> BuildCombinedAsync(
        IReadOnlyList<string> injectorNames,
        ContextInjectionRequest request,
        CancellationToken ct = default);
}

public interface IInjectorListProvider
{
    IReadOnlyList<string> GetForProfile(Guid profileId);
}
