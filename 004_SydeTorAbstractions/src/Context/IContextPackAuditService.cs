namespace SydeTor.Abstractions.Context;

public interface IContextPackAuditService
{
    ContextPackAuditResult Audit(ContextPackRequest request, ContextPack pack);

    /// <summary>
    /// Audit a pack against a corpus-wide <see cref="ContextTermFrequencies"/>.
    /// The default ignores the frequencies and falls back to
    /// <see cref="Audit(ContextPackRequest, ContextPack)"/>, so implementations
    /// that do not use vocabulary need not override it.
    /// </summary>
    ContextPackAuditResult Audit(
        ContextPackRequest request,
        ContextPack pack,
        ContextTermFrequencies termFrequencies)
        => Audit(request, pack);
}
