/*
 * Calls the X API v2 with a user bearer token to read the connected account, search users, collect
 * followed account ids, and send a follow. Every request is built by Request, which attaches auth
 * headers, and when the reserveApiCall delegate is supplied it is awaited before each send. Bodies
 * are read through ReadBoundedAsync with a 1 MiB cap. Read calls throw on a non-success status or
 * any "errors" entry. FollowAsync instead returns a state that separates "not dispatched" from
 * "uncertain" so callers never repeat a follow that may have landed. FollowAsync first calls
 * GetSelfAsync to confirm the token belongs to the campaign account.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

/// <summary>Official X API v2 adapter using the separate user token; webpage passwords are never used.</summary>
public sealed class XProspectingClient : ISocialProspectingChannel
{
    private static readonly Uri Origin = new("https://api.x.com/2/");
    private readonly HttpClient http;
    private readonly string userAccessToken;
    /// <summary>
    /// Awaited once per HTTP request before sending, so FollowAsync reserves twice (identity lookup
    /// plus POST). If it throws, that request is not sent.
    /// </summary>
    private readonly Func<CancellationToken, Task>? reserveApiCall;
    /// <summary>
    /// Nothing is validated here; the token is checked on every request in Request.
    /// </summary>
    public XProspectingClient(HttpClient http, string userAccessToken, Func<CancellationToken, Task>? reserveApiCall = null)
        => (this.http, this.userAccessToken, this.reserveApiCall) = (http, userAccessToken, reserveApiCall);

    public async Task<SocialPerson> GetSelfAsync(CancellationToken ct)
    {
        // Asks for description and protected so Person can fill the bio and the protected flag.
        using var json = await GetAsync("users/me?user.fields=description,protected", ct).ConfigureAwait(false);
        return Person(json.RootElement.GetProperty("data"));
    }

    public async Task<IReadOnlyList<SocialPerson>> SearchAsync(string query, CancellationToken ct)
    {
        // Rejected before any API budget is reserved. The 200-character limit applies to the raw
        // query, before escaping.
        if (string.IsNullOrWhiteSpace(query) || query.Length > 200) throw new ArgumentException("Invalid X search query.");
        using var json = await GetAsync("users/search?query=" + Uri.EscapeDataString(query) + "&max_results=10&user.fields=description,protected", ct).ConfigureAwait(false);
        // A missing "data" yields an empty list, and Take(10) caps the result. One malformed entry
        // makes Person throw, which fails the whole search.
        return json.RootElement.TryGetProperty("data", out var data) ? data.EnumerateArray().Take(10).Select(Person).ToArray() : [];
    }

    /// <summary>
    /// Returns the collected ids plus a flag saying whether pagination reached the end.
    /// </summary>
    public async Task<SocialFollowing> GetFollowingAsync(string accountId, CancellationToken ct)
    {
        RequireId(accountId);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // At most 3 pages of 1000, so about 3000 ids. If a next token still exists after the third
        // page, the result is marked incomplete.
        const int maximumPages = 3;
        string? token = null;
        for (var page = 0; page < maximumPages; page++)
        {
            // accountId has passed RequireId, so it is concatenated into the path unescaped; the
            // pagination token is escaped.
            using var json = await GetAsync("users/" + accountId + "/following?max_results=1000" + (token == null ? "" : "&pagination_token=" + Uri.EscapeDataString(token)), ct).ConfigureAwait(false);
            // Entries with no id or an invalid id are skipped silently rather than failing the
            // page.
            if (json.RootElement.TryGetProperty("data", out var data))
                foreach (var item in data.EnumerateArray())
                    if (item.TryGetProperty("id", out var id) && SocialProspectingPlan.ValidId(id.GetString())) ids.Add(id.GetString()!);
            token = json.RootElement.TryGetProperty("meta", out var meta) && meta.TryGetProperty("next_token", out var next) ? next.GetString() : null;
            // No next token means the end was reached. For example, if page two lacks next_token,
            // the method returns (ids, true) after two calls.
            if (string.IsNullOrEmpty(token)) return new(ids, true);
            // Bounds the token before it is echoed back in the next URL.
            if (token.Length > 2048) throw new InvalidOperationException("Invalid X pagination response.");
        }
        // Reached only when a third-page token remained, so the set may be partial.
        return new(ids, false);
    }

    /// <summary>Creates an X user-context follow. A missing or ambiguous acknowledgement is uncertain; no automatic retry occurs.</summary>
    public async Task<SocialFollowOutcome> FollowAsync(string accountId, string targetId, CancellationToken ct)
    {
        // Invalid ids throw ArgumentException here, before the try, so they are not converted into
        // an outcome.
        RequireId(accountId); RequireId(targetId);
        // A self-follow short-circuits without any API call.
        if (accountId == targetId) return new(SocialFollowState.NotDispatched, "Cannot follow the connected account itself.");
        // Marks the point after which X may have received the POST. The catch handlers use it:
        // cancellation before dispatch is rethrown, and every other exception, including
        // cancellation after dispatch, returns Uncertain if dispatched and NotDispatched
        // otherwise.
        var dispatched = false;
        try
        {
            // A failure in this lookup (HTTP, partial data, budget) lands in the catch as
            // NotDispatched.
            var self = await GetSelfAsync(ct).ConfigureAwait(false);
            if (self.Id != accountId) return new(SocialFollowState.NotDispatched, "Connected account does not match the campaign.");
            if (reserveApiCall != null) await reserveApiCall(ct).ConfigureAwait(false);
            using var request = Request(HttpMethod.Post, "users/" + accountId + "/following");
            request.Content = JsonContent.Create(new { target_user_id = targetId });
            // Set before SendAsync because the request can reach X even if the send then throws.
            dispatched = true;
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A non-success status after dispatch is still Uncertain, not a clean failure, with
            // the message from Failure.
            if (!response.IsSuccessStatusCode) return new(SocialFollowState.Uncertain, Failure(response.StatusCode));
            using var json = await ReadBoundedAsync(response, ct).ConfigureAwait(false);
            if (json.RootElement.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0) return new(SocialFollowState.Uncertain, "X returned partial errors; reconcile without repeating the follow.");
            if (json.RootElement.TryGetProperty("data", out var data))
            {
                // Only a JSON true counts; a false value, a string or a missing property falls
                // through.
                if (data.TryGetProperty("following", out var following) && following.ValueKind == JsonValueKind.True) return new(SocialFollowState.Following, "X acknowledged following this user.");
                if (data.TryGetProperty("pending_follow", out var pending) && pending.ValueKind == JsonValueKind.True) return new(SocialFollowState.Pending, "X acknowledged a pending follow request.");
            }
            // Reached when neither following nor pending_follow is true.
            return new(SocialFollowState.Uncertain, "X did not confirm the follow; reconcile without repeating it.");
        }
        catch (OperationCanceledException) when (!dispatched && ct.IsCancellationRequested) { throw; }
        catch (Exception) { return new(dispatched ? SocialFollowState.Uncertain : SocialFollowState.NotDispatched, dispatched ? "Acknowledgement unavailable; no repeat follow will be sent." : "No follow sent. Check connection, account identity, and API request budget."); }
    }

    /// <summary>
    /// The caller owns and must dispose the returned document. On partial errors it is disposed
    /// here before throwing.
    /// </summary>
    private async Task<JsonDocument> GetAsync(string path, CancellationToken ct)
    {
        if (reserveApiCall != null) await reserveApiCall(ct).ConfigureAwait(false);
        using var request = Request(HttpMethod.Get, path);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(Failure(response.StatusCode));
        var json = await ReadBoundedAsync(response, ct).ConfigureAwait(false);
        // Throws even when "data" is present alongside errors.
        if (json.RootElement.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0) { json.Dispose(); throw new InvalidOperationException("X returned partial data; no new follows are safe from this lookup."); }
        return json;
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // Checked on every request. Control characters such as CR or LF are rejected before the
        // token goes into a header.
        if (string.IsNullOrWhiteSpace(userAccessToken) || userAccessToken.Any(char.IsControl)) throw new InvalidOperationException("Connect an X user access token, not a website password or application-only bearer token.");
        var request = new HttpRequestMessage(method, new Uri(Origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userAccessToken);
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }

    private static async Task<JsonDocument> ReadBoundedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        const int maximumBytes = 1024 * 1024;
        // When Content-Length is absent, the lifted comparison is false and the streaming check
        // below applies.
        if (response.Content.Headers.ContentLength > maximumBytes) throw new InvalidOperationException("X response exceeded the size limit.");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Checked before writing: a body of exactly 1,048,576 bytes passes, and one more byte
            // throws.
            if (bytes.Length + count > maximumBytes) throw new InvalidOperationException("X response exceeded the size limit.");
            bytes.Write(buffer, 0, count);
        }
        // Invalid JSON throws here. In GetAsync that propagates, while in FollowAsync after
        // dispatch it becomes Uncertain.
        return JsonDocument.Parse(bytes.ToArray());
    }

    private static SocialPerson Person(JsonElement data)
    {
        var id = data.GetProperty("id").GetString(); var handle = data.GetProperty("username").GetString();
        // GetProperty throws if id or username is missing, and values failing validation throw, so
        // no partial person is built.
        if (!SocialProspectingPlan.ValidId(id) || !SocialProspectingPlan.ValidHandle(handle)) throw new InvalidOperationException("X returned an invalid account identity.");
        // A null or missing name or bio becomes "". Name is truncated to 100 characters and bio to
        // 1000, so a 150-character name keeps its first 100. Protected is true only for a JSON
        // true.
        var name = data.TryGetProperty("name", out var n) ? n.GetString() ?? "" : ""; var bio = data.TryGetProperty("description", out var d) ? d.GetString() ?? "" : ""; return new(id!, handle!, name[..Math.Min(name.Length, 100)], bio[..Math.Min(bio.Length, 1000)], data.TryGetProperty("protected", out var p) && p.ValueKind == JsonValueKind.True);
    }
    private static void RequireId(string id) { if (!SocialProspectingPlan.ValidId(id)) throw new ArgumentException("Invalid X account id."); }
    /// <summary>
    /// Other status codes get the generic message. GetAsync throws with this text, while
    /// FollowAsync returns it as the outcome reason.
    /// </summary>
    private static string Failure(System.Net.HttpStatusCode code) => code switch
    {
        System.Net.HttpStatusCode.Unauthorized => "X authorization expired or is invalid. Reconnect the account.",
        System.Net.HttpStatusCode.Forbidden => "X denied this capability. Check app access and users.read/follows.read/follows.write scopes.",
        System.Net.HttpStatusCode.TooManyRequests => "X rate limit reached. Pause until the provider allows requests again.",
        System.Net.HttpStatusCode.PaymentRequired => "X API credits or access are required. No automatic purchase will be made.",
        _ => "X request failed. Retain the recorded state and check the connection before continuing."
    };
}
