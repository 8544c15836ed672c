/*
 * Immutable records describing a context draft and its sources; the injector registry reports each
 * included source as a ContextSourceView with kind, label, decision and character count.
 */
namespace SydeTor.Agent.Runtime;

public sealed record ContextSourceView(
    string Kind,
    string? Key,
    string Label,
    string Decision,
    int Characters,
    int? StartLine = null,
    int? EndLine = null)
{
    public int? StartColumn { get; init; }
    public int? EndColumn { get; init; }
}

public sealed record ContextDraftView(
    Guid Id,
    string? TaskId,
    long Version,
    IReadOnlyList<ContextSourceView> Sources);
