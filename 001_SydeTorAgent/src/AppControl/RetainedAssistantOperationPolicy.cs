/*
 * Accepts a retained operation as the match for a foreground request only if exactly one record is
 * supplied. Its id must be non-empty, its authority id and objective text must equal the request
 * exactly, and its creation time must fall within the started-to-completed window.
 */
namespace SydeTor.Agent.AppControl;

public sealed record RetainedAssistantOperation(
    Guid Id, string AuthorityId, string ObjectiveText, DateTimeOffset CreatedAtUtc, int Status);

/// <summary>Recovers an idempotency key for an ordinary foreground submit without
/// treating its answer as business proof.</summary>
public static class RetainedAssistantOperationPolicy
{
    public static RetainedAssistantOperation? Match(
        IReadOnlyList<RetainedAssistantOperation> records,
        string authorityId,
        string? request,
        DateTimeOffset started,
        DateTimeOffset completed)
    {
        // Two or more candidates are ambiguous and yield no match. A blank request or a window
        // that ends before it starts also yields none.
        if (records.Count != 1
            || string.IsNullOrWhiteSpace(request)
            || completed < started)
        {
            return null;
        }

        var record = records[0];
        // Both window bounds are inclusive. With started at T and completed at T+5s, a record
        // created at T+5s matches, and one created at T+6s does not.
        return record.Id != Guid.Empty
            && record.AuthorityId == authorityId
            && record.ObjectiveText == request
            && record.CreatedAtUtc >= started
            && record.CreatedAtUtc <= completed
                ? record
                : null;
    }
}
