namespace SydeTor.Abstractions.Context;

/// <summary>A result that may carry the context pack its working context was built from.</summary>
public interface IContextPackEvidence
{
    ContextPack? WorkingContextSourcePack { get; }
}
