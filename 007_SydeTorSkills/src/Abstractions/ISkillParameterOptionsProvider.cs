/*
 * Providers report whether they handle an options source, then resolve that source into option
 * lists asynchronously.
 */
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

public interface ISkillParameterOptionsProvider
{
    bool CanResolve(string optionsSource);
    Task<IReadOnlyList<SkillParameterOption>> ResolveAsync(SkillParameterOptionsRequest request, CancellationToken cancellationToken = default);
}
