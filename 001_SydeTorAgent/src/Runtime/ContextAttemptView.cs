/*
 * Immutable snapshot of one attempt that the observer replaces and republishes on each change;
 * Reductions start empty and State starts as "Preparing".
 */
using System.Collections.Immutable;

namespace SydeTor.Agent.Runtime;

public sealed record ContextAttemptView(
    Guid Id,
    string TaskId,
    long Turn,
    int Attempt,
    string Lane,
    bool Native,
    IReadOnlyList<ContextSourceView> Sources,
    IReadOnlyList<ContextPreflightView> Preflights,
    IReadOnlyList<ContextCompactionView> Compactions)
{
    public IReadOnlyList<ContextReductionView> Reductions { get; init; } = ImmutableArray<ContextReductionView>.Empty;
    public string State { get; init; } = "Preparing";
}
