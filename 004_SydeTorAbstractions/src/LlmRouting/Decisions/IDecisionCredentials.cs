/*
 * Looks up a value by name; the result may be null.
 */
namespace SydeTor.Abstractions.LlmRouting.Decisions;

public interface IDecisionCredentials
{
    Task<string?> ResolveAsync(string name, CancellationToken ct);
}
