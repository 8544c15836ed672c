namespace SydeTor.Abstractions.Context;

/// <summary>
/// Raised when a fact write reached SQLite but its FTS projection did not
/// commit. The row is authoritative and saved; the caller must retry or use
/// repair instead of creating a second semantic copy.
/// </summary>
public sealed class ContextFactIndexPendingException : InvalidOperationException
{
    public ContextFactIndexPendingException(Guid factId, Exception cause)
        : base("The fact was saved locally; its search index update is pending.", cause)
    {
        FactId = factId;
    }

    public Guid FactId { get; }
}
