/*
 * Current is synchronous, so a caller can poll it before each piece of deferrable work.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Host-owned, non-blocking activity boundary for deferring opportunistic model work.
/// </summary>
public interface ISystemActivitySignal
{
    SystemActivitySnapshot Current();
}
