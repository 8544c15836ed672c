/*
 * Acts as a message handler in front of a local model server. It checks each outgoing HTTP request
 * against a fixed endpoint and an allow-list of paths, then forwards it through the inner handler
 * with time and byte limits. Metadata GETs and a restricted "api/show" POST pass straight through.
 * A chat POST is rewritten with bounded generation options. Before and after a chat, the server
 * version, the installed artifact and its capabilities are queried again through the same inner
 * handler. Each chat emits a dispatched receipt first and then a completed or failed receipt.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.Services;

/// <summary>Literal outer admission: fresh local bytes prove every physical request before inner execution.</summary>
public sealed class DirectTextHttpAdmissionHandler : DelegatingHandler
{
    /// <summary>
    /// Null when built with the endpoint-only constructor; every proof then comes back null and
    /// chat is refused.
    /// </summary>
    private readonly DirectTextHttpAdmissionValidator validator;
    /// <summary>
    /// Set only by the endpoint-only constructor; with a validator the root is re-derived from
    /// fresh evidence on each request.
    /// </summary>
    private readonly Uri metadataRoot;
    private readonly Action<DirectTextHttpInferenceReceipt>? observe;
    /// <summary>
    /// Optional check run before dispatch and again after the response, with whether the request
    /// declares tools.
    /// </summary>
    private readonly Func<bool, CancellationToken, ValueTask>? validateInferenceAuthority;
    /// <summary>
    /// Optional hook run once, just before a chat is dispatched.
    /// </summary>
    private readonly Func<bool, CancellationToken, ValueTask>? reservePhysicalInference;

    /// <summary>
    /// Full mode: evidence from the validator sets the endpoint, model and budgets, so chat can be
    /// admitted.
    /// </summary>
    public DirectTextHttpAdmissionHandler(DirectTextHttpAdmissionValidator admission, HttpMessageHandler inner, Action<DirectTextHttpInferenceReceipt>? observer = null, Func<bool, CancellationToken, ValueTask>? validateInferenceAuthority = null, Func<bool, CancellationToken, ValueTask>? reservePhysicalInference = null) : base(inner) { validator = admission; observe = observer; this.validateInferenceAuthority = validateInferenceAuthority; this.reservePhysicalInference = reservePhysicalInference; }
    /// <summary>
    /// Metadata-only mode: default budgets apply, and "api/show" accepts any nonblank model name.
    /// </summary>
    public DirectTextHttpAdmissionHandler(Uri endpoint, HttpMessageHandler inner) : base(inner) { metadataRoot = DirectTextHttpAdmissionValidator.ReviewedEndpoint(endpoint.AbsoluteUri); }

    /// <summary>
    /// Runs in this order: fresh evidence, target check, bounded body read, path and method
    /// allow-list, chat rewrite, live artifact check, then dispatch. Any denial throws
    /// UnauthorizedAccessException before anything is forwarded.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Evidence is validated again on every request, so a change to it takes effect on the next
        // call.
        var proof = validator?.ValidateEvidence();
        var root = proof is null ? metadataRoot : DirectTextHttpAdmissionValidator.ReviewedEndpoint(proof.Endpoint);
        ValidateTarget(request, root);
        // The path is the target's absolute path with the root path cut off. For example, a root
        // path of "/" turns "/api/chat" into "api/chat". ValidateTarget has already proved the
        // prefix, so the slice cannot go out of range.
        var method = request.Method; var target = request.RequestUri!; var path = target.AbsolutePath[root.AbsolutePath.Length..];
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One linked token bounds the whole exchange, including the metadata probes and the
        // callbacks; without evidence the limit is 10 seconds.
        bounded.CancelAfter(TimeSpan.FromSeconds(proof?.TimeoutSeconds ?? 10));
        var maximumRequest = proof?.MaximumRequestBytes ?? 1_048_576;
        byte[]? body = null;
        if (request.Content is not null)
        {
            // Any body must be labelled application/json; content with no type is refused too.
            if (request.Content.Headers.ContentType?.MediaType != "application/json") throw Denied("Only typed JSON is allowed.");
            body = await ReadBoundedAsync(request.Content, maximumRequest, bounded.Token);
        }
        var inference = path == "api/chat" && method == HttpMethod.Post;
        if (inference && proof is null) throw Denied("Metadata authority does not admit inference.");
        // Only the three metadata GETs pass here, and only without a body.
        if (method == HttpMethod.Get && (path == "api/version" || path == "api/tags" || path == "api/ps")) { if (body is not null) throw Denied("Metadata GET must have no body."); }
        else if (method == HttpMethod.Post && path == "api/show") ValidateShow(body, proof?.Model);
        else if (inference) body = ValidateChat(body, proof!);
        else throw Denied("Model management, embeddings, warmups and arbitrary HTTP have no authority.");
        // A non-empty "tools" array makes the live check also require the "tools" capability and
        // an exact match with the source receipt.
        var declaresTools = false;
        // The rewritten body is parsed again; ValidateChat has already ensured that "tools", if
        // present, is an array.
        if (inference) { using var declaration = JsonDocument.Parse(body!); declaresTools = declaration.RootElement.TryGetProperty("tools", out var toolsDeclaration) && toolsDeclaration.GetArrayLength() > 0; await VerifyLiveArtifactAsync(root, proof!, bounded.Token, declaresTools); }
        // A fresh message is built so that only the method, the URI and the vetted body are
        // forwarded; the caller's original content and options are not.
        var physical = new HttpRequestMessage(method, target);
        try
        {
            if (body is not null) physical.Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") } };
            // Metadata requests return here without receipts, capped at 8 MiB when there is no
            // evidence.
            if (!inference) return await SendBoundedAsync(physical, proof?.MaximumResponseBytes ?? 8_388_608, bounded.Token);
            if (validateInferenceAuthority is not null) await validateInferenceAuthority(declaresTools, bounded.Token);
            if (reservePhysicalInference is not null) await reservePhysicalInference(declaresTools, bounded.Token);
            // The receipt holds the SHA-256 of the exact bytes sent, after options were injected.
            // Its response fields start as null and are filled by later copies made with "with".
            var receipt = new DirectTextHttpInferenceReceipt(Guid.NewGuid(), "dispatched", proof!.Model, proof.ModelDigest, validator.EvidencePath, validator.EvidenceSha256, Convert.ToHexStringLower(SHA256.HashData(body!)), body!.Length, DateTimeOffset.UtcNow, null, null, null, null, null);
            // The "dispatched" receipt is emitted before the request leaves, so a crash mid-call
            // still leaves a record.
            var stopwatch = Stopwatch.StartNew(); int? responseStatus = null; long? responseBytes = null; string? responseDigest = null; string? responseContentDigest = null; Observe(receipt);
            try
            {
                // The body comes back already buffered by SendBoundedAsync, so the read below
                // consumes no network stream.
                var response = await SendBoundedAsync(physical, proof.MaximumResponseBytes, bounded.Token);
                responseStatus = (int)response.StatusCode;
                try
                {
                    // After the response, the server version, the artifact and the capabilities
                    // are checked again. If the model was swapped during the call, the call fails
                    // even though a response arrived.
                    var responseBody = await response.Content.ReadAsByteArrayAsync(bounded.Token); responseBytes = responseBody.LongLength; responseDigest = Convert.ToHexStringLower(SHA256.HashData(responseBody)); responseContentDigest = DirectTextResponseContentIdentity.Compute(responseBody); await VerifyLiveArtifactAsync(root, proof, bounded.Token, declaresTools);
                    if (validateInferenceAuthority is not null) await validateInferenceAuthority(declaresTools, bounded.Token);
                }
                catch { response.Dispose(); throw; }
                Observe(receipt with { Phase = "completed", FinishedAtUtc = DateTimeOffset.UtcNow, ResponseStatus = responseStatus, ResponseBytes = responseBytes, ResponseSha256 = responseDigest, ResponseContentSha256 = responseContentDigest, ElapsedMilliseconds = stopwatch.ElapsedMilliseconds });
                return response;
            }
            catch (Exception error) { Observe(receipt with { Phase = "failed", FinishedAtUtc = DateTimeOffset.UtcNow, ElapsedMilliseconds = stopwatch.ElapsedMilliseconds, FailureCategory = error.GetType().Name, ResponseStatus = responseStatus, ResponseBytes = responseBytes, ResponseSha256 = responseDigest, ResponseContentSha256 = responseContentDigest }); throw; }
        }
        finally { physical.Dispose(); }
    }

    /// <summary>
    /// Scheme, host and port must equal the root's, and the path must start with the root path.
    /// User info, query, fragment, percent-encoding and any request header are all refused.
    /// </summary>
    private static void ValidateTarget(HttpRequestMessage request, Uri root)
    {
        var target = request.RequestUri;
        if (target is null || !target.IsAbsoluteUri || target.Scheme != root.Scheme || target.Host != root.Host || target.Port != root.Port || target.UserInfo.Length != 0 || target.Query.Length != 0 || target.Fragment.Length != 0 || !target.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.Ordinal) || target.AbsolutePath.Contains('%') || request.Headers.Any()) throw Denied("The final HTTP request escaped its exact endpoint or carried inherited headers.");
    }
    /// <summary>
    /// The body may hold only "model" and the optional "verbose", which must be false. With
    /// evidence, the model must equal the approved model exactly.
    /// </summary>
    private static void ValidateShow(byte[]? body, string? model)
    {
        using var document = JsonDocument.Parse(body ?? throw Denied("Model metadata requires typed input."));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Any(p => p.Name is not ("model" or "verbose")) || !root.TryGetProperty("model", out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) || (model is not null && value.GetString() != model) || (root.TryGetProperty("verbose", out var verbose) && verbose.ValueKind is not JsonValueKind.False)) throw Denied("Only exact selected-model read-only metadata is allowed.");
    }
    /// <summary>
    /// Checks the chat body strictly and returns a re-serialized body with default token limits
    /// filled in.
    /// </summary>
    private static byte[] ValidateChat(byte[]? body, DirectTextHttpAdmissionEvidence proof)
    {
        using var document = JsonDocument.Parse(body ?? throw Denied("Inference requires typed input."));
        var root = document.RootElement;
        // Requires an allowed top-level key set, the exact model, 1 to 256 messages, and at least
        // one message with nonblank string content.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Any(p => p.Name is not ("model" or "tools" or "think" or "messages" or "truncate" or "stream" or "format" or "options")) ||
            !DirectTextHttpAdmissionValidator.StringIs(root, "model", proof.Model) || !root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array ||
            messages.GetArrayLength() is < 1 or > 256 || !messages.EnumerateArray().Any(m => m.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(content.GetString()))) throw Denied("Only bounded text inference for the exact selected model is allowed.");
        foreach (var message in messages.EnumerateArray())
        {
            // Each message must be an object with a known role and known keys. Text fields may be
            // only strings or null, so image arrays and other shapes are refused.
            if (message.ValueKind != JsonValueKind.Object || message.EnumerateObject().Any(p => p.Name is not ("role" or "name" or "content" or "thinking" or "tool_calls" or "tool_call_id" or "tool_name")) || !message.TryGetProperty("role", out var role) || role.ValueKind != JsonValueKind.String || role.GetString() is not "system" and not "user" and not "assistant" and not "tool" ||
                message.EnumerateObject().Any(p => p.Name is ("content" or "thinking" or "tool_call_id" or "tool_name" or "name") && p.Value.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) ||
                (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind is not JsonValueKind.Array)) throw Denied("Images, attachments and unknown message surfaces have no text-only authority.");
        }
        // "truncate" may only be false, and "format" only the string "json"; "stream" and "think"
        // must have primitive types.
        if ((root.TryGetProperty("tools", out var toolTurn) && toolTurn.ValueKind is not JsonValueKind.Array) || (root.TryGetProperty("stream", out var stream) && stream.ValueKind is not JsonValueKind.True and not JsonValueKind.False) || (root.TryGetProperty("truncate", out var truncate) && truncate.ValueKind is not JsonValueKind.False) || (root.TryGetProperty("format", out var format) && (format.ValueKind is not JsonValueKind.String || format.GetString() != "json")) || (root.TryGetProperty("think", out var think) && think.ValueKind is not JsonValueKind.String and not JsonValueKind.True and not JsonValueKind.False)) throw Denied("Unreviewed inference surfaces have no authority.");
        // The document already parsed as an object, so node is not null here.
        var node = JsonNode.Parse(body) as JsonObject; if (node?["options"] is not null and not JsonObject) throw Denied("Inference options must be a typed object.");
        var options = (node["options"] as JsonObject) ?? [];
        foreach (var option in options)
        {
            // Each value is read from its JSON text. A quoted string or a boolean fails to parse,
            // so only numbers get through.
            if (option.Value is null || !double.TryParse(option.Value.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw Denied("Inference options must be finite reviewed numeric generation controls.");
            // Every key not listed is refused. For example, num_ctx 512 fails the 1024 floor, and
            // temperature 0.7 passes.
            var valid = option.Key switch
            {
                "num_ctx" => number == Math.Truncate(number) && number >= 1024 && number <= proof.MaximumContextTokens,
                "num_predict" => number == Math.Truncate(number) && number >= 1 && number <= proof.MaximumOutputTokens,
                "temperature" => number is >= 0 and <= 2,
                "top_p" => number is > 0 and <= 1,
                "top_k" => number == Math.Truncate(number) && number is >= 1 and <= 100,
                "repeat_penalty" => number is >= 0 and <= 2,
                "seed" => number == Math.Truncate(number) && number is >= 0 and <= 2_147_483_647,
                _ => false
            };
            if (!valid) throw Denied("Daemon, allocation or out-of-budget options are not admitted.");
        }
        // Missing limits default to the evidence maxima, so generation is always bounded even when
        // the caller sets neither.
        options["num_predict"] ??= proof.MaximumOutputTokens;
        options["num_ctx"] ??= proof.MaximumContextTokens;
        // Attaches the new object only when the request had no "options" key at all.
        if (node["options"] is null) node["options"] = options;
        var final = Encoding.UTF8.GetBytes(node.ToJsonString());
        // Size is checked again because the injected defaults can push a body that was near the
        // limit over the budget.
        if (final.Length > proof.MaximumRequestBytes) throw Denied("The final bounded-generation payload exceeded its outbound byte budget.");
        return final;
    }
    /// <summary>
    /// Queries version, tags and show through the inner handler directly, so these probes do not
    /// pass back through SendAsync.
    /// </summary>
    private async Task VerifyLiveArtifactAsync(Uri root, DirectTextHttpAdmissionEvidence proof, CancellationToken ct, bool requiresTools = false)
    {
        using var version = await MetadataAsync(root, "api/version", null, proof.MaximumResponseBytes, ct);
        if (!DirectTextHttpAdmissionValidator.StringIs(version.RootElement, "version", proof.ServerVersion)) throw Denied("Daemon identity/version changed.");
        using var tags = await MetadataAsync(root, "api/tags", null, proof.MaximumResponseBytes, ct);
        // The installed entry must match by "name" or "model" and must also match the digest and
        // byte size from the evidence.
        if (!tags.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array || !models.EnumerateArray().Any(item => (DirectTextHttpAdmissionValidator.StringIs(item, "name", proof.Model) || DirectTextHttpAdmissionValidator.StringIs(item, "model", proof.Model)) && DirectTextHttpAdmissionValidator.StringIs(item, "digest", proof.ModelDigest) && item.TryGetProperty("size", out var bytes) && bytes.GetInt64() == proof.ModelBytes)) throw Denied("The exact installed local artifact is missing or changed.");
        using var shown = await MetadataAsync(root, "api/show", JsonSerializer.SerializeToUtf8Bytes(new { model = proof.Model }), proof.MaximumResponseBytes, ct);
        // The model must have no remote host or model and must report the "completion" capability,
        // and "tools" as well when tools are declared.
        if ((shown.RootElement.TryGetProperty("remote_host", out var host) && !string.IsNullOrWhiteSpace(host.GetString())) || (shown.RootElement.TryGetProperty("remote_model", out var remote) && !string.IsNullOrWhiteSpace(remote.GetString())) || !shown.RootElement.TryGetProperty("capabilities", out var capabilities) || capabilities.ValueKind != JsonValueKind.Array || capabilities.EnumerateArray().Any(capability => capability.ValueKind != JsonValueKind.String) || !capabilities.EnumerateArray().Any(capability => capability.GetString() == "completion") || (requiresTools && !capabilities.EnumerateArray().Any(capability => capability.GetString() == "tools"))) throw Denied("The selected model is not proven local text-completion capable.");
        if (requiresTools)
        {
            // The source receipt is read from disk on every tool-bearing check. Its capability set
            // must equal the live set exactly, ignoring order.
            using var source = JsonDocument.Parse(File.ReadAllBytes(proof.SourceEvidencePath));
            if (!source.RootElement.TryGetProperty("observedCapabilities", out var sourceCapabilities) || sourceCapabilities.ValueKind != JsonValueKind.Array || sourceCapabilities.EnumerateArray().Any(capability => capability.ValueKind != JsonValueKind.String) || !sourceCapabilities.EnumerateArray().Select(capability => capability.GetString()).ToHashSet(StringComparer.Ordinal).SetEquals(capabilities.EnumerateArray().Select(capability => capability.GetString()))) throw Denied("The fresh typed-tool model capabilities changed from the admitted source receipt.");
        }
        // Evidence is validated once more after the network probes; it can throw if the evidence
        // changed meanwhile.
        validator.ValidateEvidence();
    }
    private async Task<JsonDocument> MetadataAsync(Uri root, string path, byte[]? body, int maximum, CancellationToken ct)
    {
        // The path is resolved relative to the root, so it inherits the root's scheme, host and
        // base path.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(root, path));
        if (body is not null) request.Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") } };
        // A non-2xx status throws HttpRequestException instead of being parsed.
        ValidateTarget(request, root); using var response = await SendBoundedAsync(request, maximum, ct); response.EnsureSuccessStatusCode(); return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
    }
    private async Task<HttpResponseMessage> SendBoundedAsync(HttpRequestMessage request, int maximum, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        // The content is replaced with a buffered byte copy, so callers may read it again without
        // touching the connection.
        try { if ((int)response.StatusCode is >= 300 and < 400) throw Denied("Redirects are never followed."); var bytes = await ReadBoundedAsync(response.Content, maximum, ct); response.Content.Dispose(); response.Content = new ByteArrayContent(bytes); return response; }
        catch { response.Dispose(); throw; }
    }
    /// <summary>
    /// A declared Content-Length over the maximum is refused before reading. The stream is then
    /// counted in 8192-byte chunks, so a body with no declared length is still cut off once a chunk
    /// would pass the limit.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken ct)
    { if (content.Headers.ContentLength > maximum) throw Denied("HTTP content exceeded its reviewed byte budget."); await using var input = await content.ReadAsStreamAsync(ct); using var output = new MemoryStream(); var buffer = new byte[8192]; int byteCount; while ((byteCount = await input.ReadAsync(buffer, ct)) > 0) { if (output.Length + byteCount > maximum) throw Denied("HTTP content exceeded its reviewed byte budget."); output.Write(buffer, 0, byteCount); } return output.ToArray(); }
    private static UnauthorizedAccessException Denied(string reason) => DirectTextHttpAdmissionValidator.Denied(reason);
    /// <summary>
    /// Exceptions from the observer are swallowed, so a failing receipt sink never changes the
    /// request's outcome.
    /// </summary>
    private void Observe(DirectTextHttpInferenceReceipt receipt) { try { observe?.Invoke(receipt); } catch { } } }
