/*
 * Defines the account operations a prospecting cycle needs: identify the connected account, search
 * for people, read whom an account follows, and follow a target. Search results can come back as
 * one list or as a stream.
 */
namespace SydeTor.Agent.Marketing;

public interface ISocialProspectingChannel
{
    System.Threading.Tasks.Task<SocialPerson> GetSelfAsync(System.Threading.CancellationToken ct);
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SocialPerson>> SearchAsync(string query, System.Threading.CancellationToken ct);
    /// <summary>
    /// By default this awaits the whole SearchAsync list and then yields its items one at a time,
    /// so nothing reaches the caller before the search finishes. Cancellation reaches the search
    /// through the enumerator's token.
    /// </summary>
    async System.Collections.Generic.IAsyncEnumerable<SocialPerson> SearchStreamAsync(string query, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken ct)
    {
        foreach (var page in await SearchAsync(query, ct).ConfigureAwait(false)) yield return page;
    }
    System.Threading.Tasks.Task<SocialFollowing> GetFollowingAsync(string accountId, System.Threading.CancellationToken ct);

    System.Threading.Tasks.Task<SocialFollowOutcome> FollowAsync(string accountId, string targetId, System.Threading.CancellationToken ct);
}
