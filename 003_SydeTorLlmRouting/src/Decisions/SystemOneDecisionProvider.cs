/*
 * Asks a JSON decision service to pick one of several described options and returns the chosen
 * option id with an optional confidence. ChooseAsync checks the endpoint and request first, then
 * runs inside a shared execution budget: it joins the ambient budget or starts its own, resolves
 * an optional bearer credential, posts a size-capped JSON body, and for local-only providers holds
 * a runtime lease while the call runs. The reply is buffered under the same 64 KiB cap and
 * accepted only if it names one of the offered option ids. The Ollama subclass turns on the
 * local-only rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.LlmRouting.Decisions;

public class SystemOneDecisionProvider : IChoiceDecisionProvider
{
    private readonly HttpClient http;
    private readonly IDecisionCredentials? credentials;
    private readonly ILocalLlmRuntimeManager? localRuntime;

    public SystemOneDecisionProvider(HttpClient http, IDecisionCredentials? credentials = null, ILocalLlmRuntimeManager? localRuntime = null)
    {
        this.http = http; this.credentials = credentials; this.localRuntime = localRuntime;
    }

    public virtual string Name => "system-one";
    /// <summary>
    /// Switches both the endpoint rule (loopback HTTP or HTTPS instead of HTTPS only) and whether a
    /// local runtime lease is taken.
    /// </summary>
    protected virtual bool LocalOnly => false;

    public async Task<ChoiceDecision> ChooseAsync(DecisionConnection connection, ChoiceDecisionRequest request, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(connection.Endpoint, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !(LocalOnly ? uri.IsLoopback && uri.Scheme is "http" or "https" : uri.Scheme == "https"))
            throw new InvalidOperationException(LocalOnly ? "Ollama decisions require a loopback HTTP(S) endpoint." : "Remote decisions require an HTTPS endpoint.");
        // Ids are compared ordinally, so "A" and "a" count as two options; this check also keeps
        // the ToDictionary call below from throwing on duplicate keys.
        if (string.IsNullOrWhiteSpace(connection.Model) || string.IsNullOrWhiteSpace(request.State) || request.Options.Count is < 2 or > 26 || request.Options.Any(o => string.IsNullOrWhiteSpace(o.Id) || string.IsNullOrWhiteSpace(o.Description)) || request.Options.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() != request.Options.Count)
            throw new InvalidOperationException("A decision requires a model, state, and 2 to 26 uniquely named options with descriptions.");
        // A budget is created only when no ambient one exists, so nested calls share the outer
        // deadline and only the outermost call disposes it.
        using var ownedBudget = DecisionExecutionBudget.Current is null ? DecisionExecutionBudget.Begin(TimeSpan.FromSeconds(Math.Clamp(connection.TimeoutSeconds, 1, 120)), ct) : null;
        var budget = DecisionExecutionBudget.Current!;
        using var operation = budget.EnterOperation();
        using var work = CancellationTokenSource.CreateLinkedTokenSource(ct, budget.Token);
        using var message = new HttpRequestMessage(HttpMethod.Post, uri);
        if (!string.IsNullOrWhiteSpace(connection.CredentialName))
        {
            // WaitAsync bounds credential lookup by both the caller token and the budget, even if
            // the resolver ignores its token.
            var credential = credentials is null ? null : await credentials.ResolveAsync(connection.CredentialName, work.Token).WaitAsync(work.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(credential)) throw new InvalidOperationException("The decision connection credential is unavailable.");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        }
        // Options become a criteria map from id to description under questions.selection, and the
        // reply is read back from answers.selection.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { model = connection.Model, state = request.State, questions = new { selection = new { type = "choice", instructions = request.Instructions, criteria = request.Options.ToDictionary(o => o.Id, o => o.Description) } } });
        // The limit applies to the serialized bytes, so JSON escaping counts toward the 65536-byte
        // cap.
        if (bytes.Length > 65536) throw new InvalidOperationException("Decision input exceeds the connection's 64 KiB request limit.");
        message.Content = new ByteArrayContent(bytes); message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The lease is requested as background, task-restricted work and is held until the
        // response has been read.
        using var runtimeLease = LocalOnly && localRuntime is not null
            ? await budget.AcquireLocalAsync(localRuntime, new LocalLlmRuntimeRequest("Ollama", connection.Model, new LlmCallContext(LlmInteractivity.Background, LlmPrivacyClass.TaskRestricted)) { SchedulingClass = LocalLlmSchedulingClass.Background }, work.Token).ConfigureAwait(false)
            : null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(work.Token);
        // Per-request timeout, separate from the budget; for example, TimeoutSeconds 0 gives 1
        // second and 300 gives 120.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(connection.TimeoutSeconds, 1, 120)));
        timeout.Token.ThrowIfCancellationRequested();
        // Reading headers first lets the status check run before any body is read; the body is
        // then buffered up to the same 64 KiB cap.
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Decision service returned HTTP {(int)response.StatusCode}.");
        await response.Content.LoadIntoBufferAsync(65536, timeout.Token).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false));
        // GetProperty throws if answers or selection is missing, so a malformed reply fails
        // instead of defaulting.
        var selection = doc.RootElement.GetProperty("answers").GetProperty("selection");
        var choice = selection.GetProperty("choice").GetString();
        if (choice is null || !request.Options.Any(o => o.Id == choice)) throw new InvalidDataException("Decision service returned an unknown choice.");
        // Confidence is kept only when it is a finite number in 0 to 1; for example, 0.7 is
        // returned and 1.3 becomes null.
        return new ChoiceDecision(choice, selection.TryGetProperty("confidence", out var confidence) && confidence.TryGetDouble(out var value) && double.IsFinite(value) && value is >= 0 and <= 1 ? value : null);
    }
}

/// <summary>
/// Passes no credentials, so a connection that sets a CredentialName always fails with the
/// unavailable-credential error.
/// </summary>
public sealed class OllamaDecisionProvider(HttpClient http, ILocalLlmRuntimeManager? localRuntime = null) : SystemOneDecisionProvider(http, localRuntime: localRuntime)
{
    public override string Name => "ollama";
    protected override bool LocalOnly => true;
}
