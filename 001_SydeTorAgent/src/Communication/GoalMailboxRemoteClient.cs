/*
 * Sends goal-mailbox requests as JSON POSTs to a locally discovered endpoint and maps the replies
 * into contacts, threads and receipts. Each public call looks up an endpoint through the injected
 * function, then goes through CallAsync. CallAsync checks the URL, adds the endpoint's bearer
 * token and turns failure responses into exceptions. One HttpClient serves every call and is
 * released by Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SydeTor.Agent.AppControl;

namespace SydeTor.Agent.Communication;

public sealed class GoalMailboxRemoteClient : IGoalMailboxClient, IDisposable
{
    /// <summary>
    /// Web defaults: camelCase names, and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Func<string?, AppControlEndpoint?> _find;
    /// <summary>
    /// By default, requests are neither followed through redirects nor sent through a proxy.
    /// </summary>
    public GoalMailboxRemoteClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false },
        GoalMailboxDiscovery.Find) { }
    public GoalMailboxRemoteClient(HttpMessageHandler handler, Func<string?, AppControlEndpoint?> find)
    {
        // Each call times out after 20 seconds. Disposing the HttpClient also disposes the handler
        // it was given.
        _http = new(handler) { Timeout = TimeSpan.FromSeconds(20) }; _find = find;
    }
    public async Task<GoalMailboxIdentity?> DiscoverAsync(CancellationToken ct =default)
    {
        // A null key asks for an endpoint with no known instance, and finding none returns null
        // rather than throwing. The identity is kept only if the endpoint's App equals "code-"
        // plus the returned InstanceId.
        var e = _find(null); if (e is null) return null;
        using var doc = await CallAsync(e, new { action = "hello" }, ct).ConfigureAwait(false);
        var identity = JsonSerializer.Deserialize<GoalMailboxIdentity>(doc.RootElement.GetProperty("identity"),
            Json) ?? throw new InvalidDataException("The Code inbox identity is missing.");
        if (e.App != "code-" + identity.InstanceId)
            throw new InvalidDataException("The Code inbox does not match its published identity.");
        return identity;
    }
    public async Task<IReadOnlyList<GoalContact>> ListAsync(string instanceId,CancellationToken ct = default)
    {
        using var doc = await CallAsync(Find(instanceId), new { action = "list", instanceId }, ct).ConfigureAwait(false);
        // A JSON null becomes an empty list, but a missing property throws.
        return JsonSerializer.Deserialize<GoalContact[]>(doc.RootElement.GetProperty("contacts"),
            Json) ?? [];
    }
    public async Task<GoalContact> RenameAsync(string instanceId, Guid goalId, string name,string? handle, long expectedRevision, CancellationToken ct = default)
    {
        using var doc = await CallAsync(Find(instanceId), new
            { action = "rename", instanceId, goalId, name, handle, expectedRevision }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<GoalContact>(doc.RootElement.GetProperty("contact"), Json)
            ?? throw new InvalidDataException("The Code goal contact is missing.");
    }
    public async Task<GoalMessageThread> ReadAsync(string instanceId,Guid goalId, long afterSequence = 0, int take = 200, CancellationToken ct = default)
    {
        // Asks for up to take messages after afterSequence, with agent entries included.
        using var doc = await CallAsync(Find(instanceId), new
            { action = "read", instanceId, goalId, afterSequence, take, includeAgent = true }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<GoalMessageThread>(doc.RootElement.GetProperty("thread"), Json)
            ?? throw new InvalidDataException("The Code goal conversation is missing.");
    }
    public async Task<GoalInboxMessage> SendAsync(string instanceId,Guid goalId, GoalMessageCommand message, CancellationToken ct = default)
    {
        using var doc = await CallAsync(Find(instanceId), new
            { action = "send", instanceId, goalId, message }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<GoalInboxMessage>(doc.RootElement.GetProperty("message"), Json)
            ?? throw new InvalidDataException("The Code goal message receipt is missing.");
    }
    /// <summary>
    /// Unlike discovery, an unknown instance is an error here.
    /// </summary>
    private AppControlEndpoint Find(string instanceId) =>
        _find(instanceId) ?? throw new InvalidOperationException(
            "This Code goal inbox is offline. Your message can remain saved in Talavine until that exact Code profile returns.");
    private async Task<JsonDocument> CallAsync(AppControlEndpoint endpoint, object input, CancellationToken ct)
    {
        // The URL must be absolute, plain http and free of user info, and its host must be a
        // loopback IP literal. The brackets are trimmed so '[::1]' parses, while a host name such
        // as localhost fails IPAddress.TryParse and is refused.
        if (!Uri.TryCreate(endpoint.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp || !string.IsNullOrEmpty(uri.UserInfo) ||
            !IPAddress.TryParse(uri.Host.Trim('[',']'), out var a) || !IPAddress.IsLoopback(a))
            throw new InvalidOperationException("Code goal messages require a verified local loopback endpoint.");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new("Bearer", endpoint.Token);
        request.Content = JsonContent.Create(input, options: Json);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check because error responses also carry JSON.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Neither catch below handles GoalMailboxClosedException, so a 409 with code
                // goal_closed reaches the caller as that type. An unparsable body or a missing
                // error property falls back to the generic message.
                if (response.StatusCode == HttpStatusCode.Conflict &&
                    doc.RootElement.TryGetProperty("code", out var closed) &&
                    closed.ValueKind == JsonValueKind.String && closed.GetString() == "goal_closed")
                    throw new GoalMailboxClosedException();
                error = doc.RootElement.GetProperty("error").GetString();
            }
            catch (JsonException){} catch (KeyNotFoundException){}
            throw new InvalidOperationException(error ??
                "Code did not accept the goal message. The saved message ID must be retained for retry.");
        }
        // Each caller disposes this document after reading one property.
        return JsonDocument.Parse(text);
    }
    public void Dispose() => _http.Dispose();
}
