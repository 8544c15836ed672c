/*
 * Sends a prompt to the chatgptbot server and pulls the reply text out of its response. Create
 * checks the provider, normalizes the endpoint path and request format, and builds a pooled
 * HttpClient with the given timeout. GetResponseAsync joins base URL and route, sends either a GET
 * with the message in the query string or a JSON POST, and passes the body to ExtractMessage,
 * which falls back to the raw text when no known field holds the reply.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LlmProvider = SydeTor.LlmRouting.LlmProvider;

namespace SydeTor.Agent;

/// <summary>
/// Thin HTTP client over the chatgptbot server.
/// </summary>
public sealed class ChatGptbotChatModel(HttpClient httpClient, string baseUrl, string postPath, string requestFormat) : IAgentChatModel
{
    public async Task<string> GetResponseAsync(string message, CancellationToken cancellationToken = default)
    {
        // An empty or slash-only route falls back to gpt; leading slashes are removed because a
        // rooted path would resolve from the host root and drop any base path.
        string route = postPath.Trim().TrimStart('/');
        if (string.IsNullOrWhiteSpace(route))
            route = "gpt";

        string requestUri = CombineBase(baseUrl, route);
        // GptQueryParam sends a GET to route?query= with the escaped message; every other format
        // posts a JSON object with a single message property.
        using var response = await (requestFormat switch
        {
            AgentRequestFormats.GptQueryParam => httpClient.GetAsync(
                AppendQuery(requestUri, "query", message), cancellationToken),
            _ => httpClient.PostAsJsonAsync(
                requestUri, new { message }, cancellationToken),
        }).ConfigureAwait(false);

        // A non-success status code throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ExtractMessage(body);
    }

    internal static string CombineBase(string baseUrl, string relativePath)
    {
        // The trailing slash makes relative resolution append: base path /api plus gpt gives
        // /api/gpt, while without the slash the last segment is replaced, giving /gpt.
        var baseUri = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        return new Uri(new Uri(baseUri, UriKind.Absolute), relativePath).ToString();
    }

    internal static string AppendQuery(string requestUri, string name, string value) =>
        $"{requestUri}?{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";
        
    public static string ExtractMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return body;

        // A body that is not valid JSON makes Parse throw JsonException; a JSON value that is not
        // an object, such as an array, is returned unchanged.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return body;

        // Priority is the first element of a non-empty responses array, then message, then
        // response; a JSON null in the chosen field returns the raw body, and a non-string value
        // makes GetString throw.
        if (root.TryGetProperty("responses", out var responses)
            && responses.ValueKind == JsonValueKind.Array
            && responses.GetArrayLength() > 0)
        {
            return responses[0].GetString() ?? body;
        }

        return root.TryGetProperty("message", out var message) || root.TryGetProperty("response", out message)
            ? message.GetString() ?? body
            : body;
    }

    public static ChatGptbotChatModel Create(AgentModelSelector selector, int timeoutSeconds)
    {
        var baseUrl = LlmProvider.IsChatGptbot(selector.Provider)
            ? selector.NormalizeBaseUrl()
            : throw new ArgumentException($"Expected chatgptbot provider, got '{selector.Provider}'.", nameof(selector));

        var endpoints = Normalize(selector.Endpoints);
        string postPath = endpoints.Post;
        string requestFormat = endpoints.RequestFormat;

        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 16,
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        };

        var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        };

        return new ChatGptbotChatModel(http, baseUrl, postPath, requestFormat);
    }

    private static (string Post, string Get, string RequestFormat) Normalize(ChatGptbotEndpoints endpoints)
    {
        return (
            NormalizeRelativePath(endpoints.Post, "gpt"),
            NormalizeRelativePath(endpoints.Get, "search"),
            NormalizeRequestFormat(endpoints.RequestFormat));
    }

    private static string NormalizeRelativePath(string path, string fallback)
    {
        string trimmed = path.Trim().TrimStart('/');
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// Matching ignores case, and any other value, including an unknown one, becomes JsonMessage.
    /// </summary>
    private static string NormalizeRequestFormat(string requestFormat) =>
        requestFormat.Equals(AgentRequestFormats.GptQueryParam, StringComparison.OrdinalIgnoreCase)
            ? AgentRequestFormats.GptQueryParam
            : AgentRequestFormats.JsonMessage;
}
