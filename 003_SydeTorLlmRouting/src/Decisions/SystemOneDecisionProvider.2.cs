/*
 * Sends a choice among named options to a decision endpoint as JSON and returns the chosen option
 * id with an optional confidence. Endpoint and request are checked before any network use.
 * LocalOnly switches the endpoint rule, and the Ollama subclass turns it on. One linked token
 * bounds credential lookup, sending and reading together.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>Routes a choice among named options through a remote decision service.</summary>
public class SystemOneDecisionProvider(
    HttpClient http,
    IDecisionCredentials? credentials = null) : IChoiceDecisionProvider
{
    public virtual string Name => "system-one";
    protected virtual bool LocalOnly => false;
    public async Task<ChoiceDecision> ChooseAsync(
        DecisionConnection connection, ChoiceDecisionRequest request, CancellationToken ct = default)
    {
        // Remote mode demands HTTPS; local mode accepts HTTP or HTTPS but only on a loopback host.
        // Any user info, query or fragment is rejected in both modes.
        if (!Uri.TryCreate(connection.Endpoint, UriKind.Absolute, out var u) ||
            string.IsNullOrEmpty(u.UserInfo) == false || !string.IsNullOrEmpty(u.Query) ||
            !string.IsNullOrEmpty(u.Fragment) || (LocalOnly
                ? !u.IsLoopback || u.Scheme is not ("http" or "https")
                : u.Scheme != "https"))
            throw new InvalidOperationException(LocalOnly
                ? "Ollama decisions require a loopback HTTP(S) endpoint."
                : "Remote decisions require an HTTPS endpoint.");
        // Option ids are compared ordinally, so "A" and "a" count as distinct; 26 options is the
        // upper bound.
        if (string.IsNullOrWhiteSpace(connection.Model) || string.IsNullOrWhiteSpace(request.State) ||
            request.Options.Count is < 2 or > 26 ||
            request.Options.Any(o => string.IsNullOrWhiteSpace(o.Id) || string.IsNullOrWhiteSpace(o.Description)) ||
            request.Options.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() != request.Options.Count)
            throw new InvalidOperationException(
                "A decision requires a model, state, and 2 to 26 uniquely named options with descriptions.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Timeout is clamped to 1–120 seconds, so 0 becomes 1 and 300 becomes 120.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(connection.TimeoutSeconds, 1, 120)));
        using var message = new HttpRequestMessage(HttpMethod.Post, u);
        // A named credential must resolve to a non-blank value, otherwise the call fails before
        // sending.
        if (!string.IsNullOrWhiteSpace(connection.CredentialName))
        {
            var val = credentials == null
                ? null
                : await credentials.ResolveAsync(connection.CredentialName, timeout.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(val))
                throw new InvalidOperationException("The decision connection credential is unavailable.");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", val);
        }
        // Options become a JSON object keyed by id, so ToDictionary relies on the uniqueness check
        // above.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            model = connection.Model,
            input = request.State,
            text = new
            {
                format = new
                {
                    name = "choice",
                    instructions = request.Instructions,
                    options = request.Options.ToDictionary(o => o.Id, o => o.Description)
                }
            }
        });
        // The limit applies to the serialized bytes, after option text has been JSON-escaped.
        if (payload.Length > 65536)
            throw new InvalidOperationException(
                "Decision input exceeds the connection's 64 KiB request limit.");
        message.Content = new ByteArrayContent(payload);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Decision service returned HTTP {(int)response.StatusCode}.");
        // Buffering with a 64 KiB cap makes an oversized response body fail rather than be read
        // whole.
        await response.Content.LoadIntoBufferAsync(64 * 1024, timeout.Token).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        // GetProperty throws when answers, selection or choice is missing; a choice that matches
        // none of the request's ids is rejected below.
        var root = doc.RootElement.GetProperty("answers").GetProperty("selection");
        var choice = root.GetProperty("choice").GetString();
        if (choice == null || request.Options.All(o => o.Id != choice))
            throw new InvalidDataException("Decision service returned an unknown choice.");
        // Confidence is kept only if it is numeric, finite and within 0 to 1; 1.2 or a string
        // yields null.
        double? confidence = root.TryGetProperty("confidence", out var e)
            && e.TryGetDouble(out var d) && double.IsFinite(d) && d is >= 0 and <= 1 ? d : null;
        return new ChoiceDecision(choice, confidence);
    }
}
