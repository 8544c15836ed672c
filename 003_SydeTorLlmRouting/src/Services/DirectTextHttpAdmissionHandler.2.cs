/*
 * Admits only a narrow set of HTTP calls to a local model server and forwards them to the inner
 * handler: metadata GETs for version, tags and ps, a read-only show POST, and chat inference. Each
 * request is checked against a root endpoint taken either from the validator's evidence or from
 * the fixed endpoint given to the second constructor. Chat bodies are rewritten with bounded
 * generation options, and the installed model is re-checked through version, tags and show calls
 * both before and after dispatch. The observer receives inference receipts at dispatch, completion
 * or failure. All bodies in both directions are read under byte caps and one linked timeout.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Only one constructor is used per instance, so exactly one of validator and metadataRoot is set;
/// a null validator means proof is null in SendAsync, which forbids inference.
/// </summary>
public sealed class DirectTextHttpAdmissionHandler : DelegatingHandler
{
    private readonly DirectTextHttpAdmissionValidator? validator;
    private readonly Uri? metadataRoot;
    private readonly Action<DirectTextHttpInferenceReceipt>? observe;
    private readonly Func<bool, CancellationToken, ValueTask>? validateInferenceAuthority;
    private readonly Func<bool, CancellationToken, ValueTask>? reservePhysicalInference;

    public DirectTextHttpAdmissionHandler(DirectTextHttpAdmissionValidator admission, HttpMessageHandler inner,
        Action<DirectTextHttpInferenceReceipt>? observer = null,
        Func<bool, CancellationToken, ValueTask>? validateInferenceAuthority = null,
        Func<bool, CancellationToken, ValueTask>? reservePhysicalInference = null) : base(inner)
    {
        validator = admission;
        this.observe = observer;
        this.validateInferenceAuthority = validateInferenceAuthority;
        this.reservePhysicalInference = reservePhysicalInference;
    }

    /// <summary>
    /// Metadata-only mode: with no evidence, inference is denied, and the defaults are a 10 second
    /// timeout, 1 MiB request bodies and 8 MiB response bodies.
    /// </summary>
    public DirectTextHttpAdmissionHandler(Uri endpoint, HttpMessageHandler inner) : base(inner) =>
        metadataRoot = DirectTextHttpAdmissionValidator.ReviewedEndpoint(endpoint.AbsoluteUri);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Evidence is fetched per request, so the endpoint, model and budgets all come from this
        // call's result.
        var proof = validator?.ValidateEvidence();
        var root = proof is null ? metadataRoot! : DirectTextHttpAdmissionValidator.ReviewedEndpoint(proof.Endpoint);
        ValidateTarget(request, root);
        var method = request.Method; var target = request.RequestUri!;
        // The path keeps what follows the root's path; for a root path of "/" and a target of
        // "/api/chat" it is "api/chat". The route checks below compare without a leading slash.
        var path = target.AbsolutePath[root.AbsolutePath.Length..];
        // This single deadline covers body reading, every metadata verification call and reading
        // the response.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(TimeSpan.FromSeconds(proof?.TimeoutSeconds ?? 10));
        var maxRequest = proof?.MaximumRequestBytes ?? 1024 * 1024;
        byte[]? body = null;
        if (request.Content is not null)
        {
            // Content type is checked before any body bytes are read; MediaType excludes
            // parameters such as charset.
            if (request.Content.Headers.ContentType?.MediaType != "application/json") throw Denied("Only typed JSON is allowed.");
            body = await ReadBoundedAsync(request.Content, maxRequest, bounded.Token);
        }
        var inference = path == "api/chat" && method == HttpMethod.Post;
        // Without evidence there is no model, digest or budget to check inference against.
        if (inference && proof is null) throw Denied("Metadata authority does not admit inference.");
        if (method == HttpMethod.Get && (path is "api/version" or "api/tags" or "api/ps")) { if (body is not null) throw Denied("Metadata GET must have no body."); }
        else if (method == HttpMethod.Post && path == "api/show") ValidateShow(body, proof?.Model);
        else if (inference) body = ValidateChat(body, proof!);
        else throw Denied("Model management, embeddings, warmups and arbitrary HTTP have no authority.");
        // ValidateChat has already ensured that tools, if present, is an array, so GetArrayLength
        // cannot hit a non-array here; an empty array counts as no tools.
        var declaresTools = false;
        if (inference)
        {
            using (var declaration = JsonDocument.Parse(body!))
            {
                declaresTools = declaration.RootElement.TryGetProperty("tools", out var toolDeclaration) && toolDeclaration.GetArrayLength() > 0;
            }
            // Verifies before dispatch that the server version, installed artifact and
            // capabilities still match the evidence.
            await VerifyLiveArtifactAsync(root, proof!, bounded.Token, declaresTools);
        }
        // A fresh message carries only the validated body and a JSON content type, so nothing else
        // from the caller's request is forwarded.
        using var physical = new HttpRequestMessage(method, target);
        if (body is not null) physical.Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") } };
        // Non-inference calls return here, with no receipt and no authority or reservation
        // callbacks.
        if (!inference) return await SendBoundedAsync(physical, proof?.MaximumResponseBytes ?? 8 * 1024 * 1024, bounded.Token);
        // The authority check runs before the reservation, and both run after live verification.
        if (validateInferenceAuthority is not null) await validateInferenceAuthority(declaresTools, bounded.Token);
        if (reservePhysicalInference is not null) await reservePhysicalInference(declaresTools, bounded.Token);
        // The request hash covers the rewritten body with defaulted options, not the caller's
        // original bytes.
        var receipt = new DirectTextHttpInferenceReceipt(Guid.NewGuid(), "dispatched", proof!.Model, proof.ModelDigest, validator!.EvidencePath, validator.EvidenceSha256,
            Convert.ToHexStringLower(SHA256.HashData(body!)), body!.Length, DateTimeOffset.UtcNow, null, null, null, null, null);
        // Response fields live outside the try so a failure receipt can report whatever was
        // captured before the error.
        var elapsed = Stopwatch.StartNew(); int? responseStatus = null; long? responseBytes = null; string? responseSha256 = null; string? responseContentSha256 = null;
        Observe(receipt);
        try
        {
            // SendBoundedAsync has already buffered the content, so the read below does not touch
            // the network.
            var response = await SendBoundedAsync(physical, proof.MaximumResponseBytes, bounded.Token);
            responseStatus = (int)response.StatusCode;
            try
            {
                var responseContent = await response.Content.ReadAsByteArrayAsync(bounded.Token);
                responseBytes = responseContent.Length;
                responseSha256 = Convert.ToHexStringLower(SHA256.HashData(responseContent));
                responseContentSha256 = DirectTextResponseContentIdentity.Compute(responseContent);
                // Re-verification after the response means an artifact or version change during
                // generation fails the call even though the server answered.
                await VerifyLiveArtifactAsync(root, proof, bounded.Token, declaresTools);
                if (validateInferenceAuthority is not null) await validateInferenceAuthority(declaresTools, bounded.Token);
                Observe(receipt with { Phase = "completed", FinishedAtUtc = DateTimeOffset.UtcNow, ResponseStatus = responseStatus, ResponseBytes = responseBytes, ResponseSha256 = responseSha256,
                    ResponseContentSha256 = responseContentSha256, ElapsedMilliseconds = elapsed.ElapsedMilliseconds });
            }
            catch
            {
                // The response would not be returned, so it is disposed here before the outer
                // catch records the failure.
                response.Dispose();
                throw;
            }
            return response;
        }
        catch (Exception ex)
        {
            // FailureCategory records only the exception type name, not its message.
            Observe(receipt with { Phase = "failed", FinishedAtUtc = DateTimeOffset.UtcNow, ElapsedMilliseconds = elapsed.ElapsedMilliseconds, FailureCategory = ex.GetType().Name,
                ResponseStatus = responseStatus, ResponseBytes = responseBytes, ResponseSha256 = responseSha256, ResponseContentSha256 = responseContentSha256 });
            throw;
        }
    }

    /// <summary>
    /// Requires the same scheme, host and port as the root, with no user info, query or fragment, a
    /// path under the root path and no '%' in the path. Any request header at all is refused,
    /// including ones an HttpClient adds by default; content headers are not part of
    /// request.Headers.
    /// </summary>
    private static void ValidateTarget(HttpRequestMessage request, Uri root)
    {
        var target = request.RequestUri;
        if (target is null || !target.IsAbsoluteUri || target.Scheme != root.Scheme || target.Host != root.Host || target.Port != root.Port
            || target.UserInfo.Length > 0 || target.Query.Length > 0 || target.Fragment.Length > 0 || !target.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.Ordinal) || target.AbsolutePath.Contains('%')
            || request.Headers.Any()) throw Denied("The final HTTP request escaped its exact endpoint or carried inherited headers.");
    }

    /// <summary>
    /// Only "model" and "verbose" may appear; verbose, if present, must be false. With no evidence
    /// any non-blank model name passes, otherwise it must equal the evidence model.
    /// </summary>
    private static void ValidateShow(byte[]? body, string? model)
    {
        using var document = JsonDocument.Parse(body ?? throw Denied("Model metadata requires typed input."));
        var r = document.RootElement;
        if (r.ValueKind != JsonValueKind.Object || r.EnumerateObject().Any(static p => p.Name is not ("model" or "verbose")) || !r.TryGetProperty("model", out var value)
            || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) || (model is not null && value.GetString() != model)
            || (r.TryGetProperty("verbose", out var verbose) && verbose.ValueKind is not JsonValueKind.False))
            throw Denied("Only exact selected-model read-only metadata is allowed.");
    }

    /// <summary>
    /// Top-level keys are allow-listed, model must match the evidence model as checked by StringIs,
    /// and messages must hold 1 to 256 entries with at least one non-blank string content.
    /// </summary>
    private static byte[] ValidateChat(byte[]? body, DirectTextHttpAdmissionEvidence proof)
    {
        using var document = JsonDocument.Parse(body ?? throw Denied("Inference requires typed input."));
        var r = document.RootElement;
        if (r.ValueKind != JsonValueKind.Object || r.EnumerateObject().Any(static p => p.Name is not ("model" or "tools" or "think" or "messages" or "truncate" or "stream" or "format" or "options"))
            || !DirectTextHttpAdmissionValidator.StringIs(r, "model", proof.Model) || !r.TryGetProperty("messages", out var messages)
            || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() is < 1 or > 256 || !messages.EnumerateArray().Any(static m => m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString())))
            throw Denied("Only bounded text inference for the exact selected model is allowed.");
        foreach (var message in messages.EnumerateArray())
        {
            // Each message must be an object with a known role, text-like fields that are strings
            // or null, and tool_calls that is an array if present; any other key such as images is
            // refused.
            if (message.ValueKind != JsonValueKind.Object || message.EnumerateObject().Any(static p => p.Name is not ("role" or "name" or "content" or "thinking" or "tool_calls" or "tool_call_id" or "tool_name"))
                || !message.TryGetProperty("role", out var role) || role.ValueKind != JsonValueKind.String || role.GetString() is not ("system" or "user" or "assistant" or "tool")
                || message.EnumerateObject().Any(static p => p.Name is ("content" or "thinking" or "tool_call_id" or "tool_name" or "name") && p.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                || (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind != JsonValueKind.Array))
                throw Denied("Images, attachments and unknown message surfaces have no text-only authority.");
        }
        // stream must be a boolean, truncate may only be false, format must be the string "json",
        // and think must be a string or a boolean.
        if ((r.TryGetProperty("tools", out var requestedTools) && requestedTools.ValueKind != JsonValueKind.Array)
            || (r.TryGetProperty("stream", out var streamValue) && streamValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            || (r.TryGetProperty("truncate", out var truncateValue) && truncateValue.ValueKind is not JsonValueKind.False)
            || (r.TryGetProperty("format", out var formatValue) && !(formatValue.ValueKind is JsonValueKind.String && formatValue.GetString() is null or "json"))
            || (r.TryGetProperty("think", out var thinkValue) && thinkValue.ValueKind is not (JsonValueKind.String or JsonValueKind.True or JsonValueKind.False)))
            throw Denied("Unreviewed inference surfaces have no authority.");
        // The body is parsed again as a mutable node so default options can be added.
        var payload = JsonNode.Parse(body)!.AsObject();
        if (payload["options"] is not null and not JsonObject) throw Denied("Inference options must be a typed object.");
        var options = payload["options"] as JsonObject ?? new JsonObject();
        foreach (var option in options)
        {
            // Parsing the option's JSON text admits only JSON numbers: a string value keeps its
            // quotes and true or false are not numeric, so both fail.
            if (option.Value is null || !double.TryParse(option.Value.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
                || !double.IsFinite(number)) throw Denied("Inference options must be finite reviewed numeric generation controls.");
            // Example: num_ctx 4096 with a 8192-token context limit passes; 512 fails the 1024
            // floor and 2.5 fails the integer check. Any unlisted key is refused.
            var admitted = option.Key switch
            {
                "num_ctx" => number == Math.Truncate(number) && number >= 1024 && number <= proof.MaximumContextTokens,
                "num_predict" => number == Math.Truncate(number) && number >= 1 && number <= proof.MaximumOutputTokens,
                "temperature" => number is >= 0 and <= 2,
                "top_p" => number is > 0 and <= 1,
                "top_k" => number == Math.Truncate(number) && number is >= 1 and <= 100,
                "repeat_penalty" => number is >= 0 and <= 2,
                "seed" => number == Math.Truncate(number) && number is >= 0 and <= int.MaxValue,
                _ => false
            };
            if (!admitted) throw Denied("Daemon, allocation or out-of-budget options are not admitted.");
        }
        // Missing num_predict and num_ctx take the evidence maxima; a body without options gets a
        // new options object holding just these two.
        options["num_predict"] ??= proof.MaximumOutputTokens; options["num_ctx"] ??= proof.MaximumContextTokens; payload["options"] ??= options;
        var admittedPayload = Encoding.UTF8.GetBytes(payload.ToJsonString());
        // The size is checked again because added defaults can push a body that fit the limit past
        // it.
        if (admittedPayload.Length > proof.MaximumRequestBytes) throw Denied("The final bounded-generation payload exceeded its outbound byte budget.");
        return admittedPayload;
    }

    /// <summary>
    /// Runs three metadata calls in order: version must equal the evidence's server version, tags
    /// must list the model by name or model with the same digest and byte size, and show must
    /// report no remote host or model and a string capability list containing "completion".
    /// </summary>
    private async Task VerifyLiveArtifactAsync(Uri root, DirectTextHttpAdmissionEvidence proof, CancellationToken ct, bool requiresTools = false)
    {
        using var version = await MetadataAsync(root, "api/version", null, proof.MaximumResponseBytes, ct);
        if (!DirectTextHttpAdmissionValidator.StringIs(version.RootElement, "version", proof.ServerVersion)) throw Denied("Daemon identity/version changed.");
        using var tags = await MetadataAsync(root, "api/tags", null, proof.MaximumResponseBytes, ct);
        if (!tags.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array || !models.EnumerateArray().Any(item =>
                (DirectTextHttpAdmissionValidator.StringIs(item, "name", proof.Model) || DirectTextHttpAdmissionValidator.StringIs(item, "model", proof.Model))
                && DirectTextHttpAdmissionValidator.StringIs(item, "digest", proof.ModelDigest) && item.TryGetProperty("size", out var size) && size.GetInt64() == proof.ModelBytes))
            throw Denied("The exact installed local artifact is missing or changed.");
        using var show = await MetadataAsync(root, "api/show", JsonSerializer.SerializeToUtf8Bytes(new { model = proof.Model }), proof.MaximumResponseBytes, ct);
        if (show.RootElement.TryGetProperty("remote_host", out var remoteHost) && !string.IsNullOrWhiteSpace(remoteHost.GetString())
            || show.RootElement.TryGetProperty("remote_model", out var remoteModel) && !string.IsNullOrWhiteSpace(remoteModel.GetString())
            || !show.RootElement.TryGetProperty("capabilities", out var capabilities) || capabilities.ValueKind != JsonValueKind.Array
            || capabilities.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String) || !capabilities.EnumerateArray().Any(c => c.GetString() == "completion")
            || requiresTools && !capabilities.EnumerateArray().Any(c => c.GetString() == "tools"))
            throw Denied("The selected model is not proven local text-completion capable.");
        // When tools are declared, the live capability set must equal the one recorded in the
        // source evidence file; order and duplicates are ignored.
        if (requiresTools)
        {
            using var sourceDocument = JsonDocument.Parse(File.ReadAllBytes(proof.SourceEvidencePath));
            if (!sourceDocument.RootElement.TryGetProperty("observedCapabilities", out var sourceCapabilities)
                || sourceCapabilities.ValueKind != JsonValueKind.Array
                || sourceCapabilities.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String)
                || !sourceCapabilities.EnumerateArray().Select(c => c.GetString()!).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(capabilities.EnumerateArray().Select(c => c.GetString()!)))
                throw Denied("The fresh typed-tool model capabilities changed from the admitted source receipt.");
        }
        // Evidence is validated again after the network calls. This method runs only when proof
        // exists, so validator is set.
        validator!.ValidateEvidence();
    }

    /// <summary>
    /// Sends GET without a body and POST with one; the built URI is re-checked against the root
    /// before it goes out.
    /// </summary>
    private async Task<JsonDocument> MetadataAsync(Uri root, string path, byte[]? body, int maximum, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(root, path));
        if (body is not null) request.Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") } };
        ValidateTarget(request, root);
        using var response = await SendBoundedAsync(request, maximum, ct); response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
    }

    private async Task<HttpResponseMessage> SendBoundedAsync(HttpRequestMessage request, int maximum, CancellationToken ct)
    {
        // base.SendAsync goes straight to the inner handler, so metadata calls made during
        // verification do not re-enter this admission logic.
        var response = await base.SendAsync(request, ct);
        try
        {
            if ((int)response.StatusCode is >= 300 and < 400) throw Denied("Redirects are never followed.");
            // The buffered copy replaces the original content; the new ByteArrayContent carries
            // none of the original content headers.
            var content = await ReadBoundedAsync(response.Content, maximum, ct); response.Content.Dispose();
            response.Content = new ByteArrayContent(content); return response;
        }
        catch
        {
            response.Dispose(); throw;
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken ct)
    {
        // A declared length over the limit fails before reading; the running check below covers
        // missing or untrue lengths.
        if (content.Headers.ContentLength is { } declared && declared > maximum) throw Denied("HTTP content exceeded its reviewed byte budget.");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int count;
        while ((count = await input.ReadAsync(buffer, ct)) > 0)
        {
            // A total equal to the maximum is allowed: with a 1 MiB limit and 8192-byte reads, 128
            // full reads reach exactly 1,048,576 bytes, and any further byte throws.
            if (output.Length + count > maximum) throw Denied("HTTP content exceeded its reviewed byte budget.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    private static UnauthorizedAccessException Denied(string reason) => DirectTextHttpAdmissionValidator.Denied(reason);
    /// <summary>
    /// Observer exceptions are swallowed so receipt reporting never changes the outcome of the
    /// request.
    /// </summary>
    private void Observe(DirectTextHttpInferenceReceipt receipt) { try { observe?.Invoke(receipt); } catch { } }
}
