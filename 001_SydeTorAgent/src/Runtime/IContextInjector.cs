/*
 * A named source of context text for a request; it may return null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

public interface IContextInjector
{
    string Name { get; }
    Task<string?> BuildAsync(ContextInjectionRequest request, CancellationToken ct = default);
}
